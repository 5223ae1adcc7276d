/*
 * Stand-in for libwkhtmltox, the wkhtmltopdf C library, which no registry here serves as a
 * shared library. It exports only the wkhtmltopdf_* functions that PdfConverterService calls and
 * hands each conversion to the `wkhtmltopdf` program (Debian's package): the HTML goes to a temp
 * file, the settings become the program's options, and the PDF is read back. On Windows the real
 * libwkhtmltox.dll is used instead.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/types.h>
#include <sys/wait.h>

#define MAX_SETTINGS 32

typedef struct {
    int count;
    char *names[MAX_SETTINGS];
    char *values[MAX_SETTINGS];
} settings;

typedef struct {
    settings *global;
    settings *object;
    char *html;
    unsigned char *output;
    long output_length;
} converter;

static int set_setting(settings *s, const char *name, const char *value) {
    for (int i = 0; i < s->count; i++) {
        if (strcmp(s->names[i], name) == 0) {
            free(s->values[i]);
            s->values[i] = strdup(value);
            return 1;
        }
    }
    if (s->count == MAX_SETTINGS) return 0;
    s->names[s->count] = strdup(name);
    s->values[s->count] = strdup(value);
    s->count++;
    return 1;
}

static const char *get_setting(const settings *s, const char *name) {
    for (int i = 0; s && i < s->count; i++)
        if (strcmp(s->names[i], name) == 0) return s->values[i];
    return NULL;
}

static void free_settings(settings *s) {
    if (!s) return;
    for (int i = 0; i < s->count; i++) { free(s->names[i]); free(s->values[i]); }
    free(s);
}

int wkhtmltopdf_init(int use_graphics) { (void)use_graphics; return 1; }

settings *wkhtmltopdf_create_global_settings(void) { return calloc(1, sizeof(settings)); }
settings *wkhtmltopdf_create_object_settings(void) { return calloc(1, sizeof(settings)); }

int wkhtmltopdf_set_global_setting(settings *s, const char *name, const char *value) { return set_setting(s, name, value); }
int wkhtmltopdf_set_object_setting(settings *s, const char *name, const char *value) { return set_setting(s, name, value); }

converter *wkhtmltopdf_create_converter(settings *global) {
    converter *c = calloc(1, sizeof(converter));
    c->global = global;
    return c;
}

void wkhtmltopdf_add_object(converter *c, settings *object, const char *data) {
    free_settings(c->object);
    free(c->html);
    c->object = object;
    c->html = strdup(data ? data : "");
}

/* Each setting that has an option of the program is passed on; the rest keep its defaults. */
static int build_args(const converter *c, const char **argv, const char *in, const char *out) {
    static const char *map[][2] = {
        { "size.paperSize", "--page-size" }, { "margin.top", "--margin-top" },
        { "margin.bottom", "--margin-bottom" }, { "margin.left", "--margin-left" },
        { "margin.right", "--margin-right" }, { "web.defaultEncoding", "--encoding" },
    };
    int n = 0;
    argv[n++] = "wkhtmltopdf";
    argv[n++] = "--quiet";
    for (size_t i = 0; i < sizeof(map) / sizeof(map[0]); i++) {
        const char *v = get_setting(c->global, map[i][0]);
        if (!v) v = get_setting(c->object, map[i][0]);
        if (v) { argv[n++] = map[i][1]; argv[n++] = v; }
    }
    const char *js = get_setting(c->object, "web.enableJavascript");
    if (js && strcmp(js, "false") == 0) argv[n++] = "--disable-javascript";
    argv[n++] = in;
    argv[n++] = out;
    argv[n] = NULL;
    return n;
}

int wkhtmltopdf_convert(converter *c) {
    char dir[] = "/tmp/wkhtmltoxXXXXXX";
    char in[64], out[64];
    int ok = 0;
    if (!c || !c->html || !mkdtemp(dir)) return 0;
    snprintf(in, sizeof in, "%s/page.html", dir);
    snprintf(out, sizeof out, "%s/page.pdf", dir);

    FILE *f = fopen(in, "wb");
    if (f) {
        fwrite(c->html, 1, strlen(c->html), f);
        fclose(f);
        const char *argv[32];
        build_args(c, argv, in, out);
        pid_t pid = fork();
        if (pid == 0) {
            int devnull = open("/dev/null", O_WRONLY);
            if (devnull >= 0) { dup2(devnull, 1); dup2(devnull, 2); }
            execvp(argv[0], (char *const *)argv);
            _exit(127);
        }
        int status = 0;
        if (pid > 0 && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0) {
            FILE *pdf = fopen(out, "rb");
            if (pdf) {
                fseek(pdf, 0, SEEK_END);
                long length = ftell(pdf);
                fseek(pdf, 0, SEEK_SET);
                free(c->output);
                c->output = malloc(length > 0 ? length : 1);
                c->output_length = fread(c->output, 1, length, pdf);
                fclose(pdf);
                ok = c->output_length > 0;
            }
        }
    }
    unlink(in);
    unlink(out);
    rmdir(dir);
    return ok;
}

long wkhtmltopdf_get_output(converter *c, const unsigned char **data) {
    *data = c->output;
    return c->output_length;
}

void wkhtmltopdf_destroy_converter(converter *c) {
    if (!c) return;
    free_settings(c->global);
    free_settings(c->object);
    free(c->html);
    free(c->output);
    free(c);
}
