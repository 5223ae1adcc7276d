/*
 * Supplies the fixed text shown in an About view and three commands, each of which opens one of
 * the view model's addresses through the shell. The constructor creates all three commands, and
 * each one reads its property when it runs. OpenUrl catches every exception from the launch, so a
 * failed open does not reach the caller.
 */
using System;
using System.Diagnostics;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public string AppName { get; } = "SelnoTo MBOX To PDF Converter";
        public string Version { get; } = "3.0.0";
        public string Edition { get; } = "Professional Edition";
        /// <summary>
        /// The year comes from the clock each time an instance is constructed, so it is not fixed
        /// text.
        /// </summary>
        public string Copyright { get; } = $"Copyright © {DateTime.Now.Year} MibeTra. All Rights Reserved.";
        public string Website { get; } = "https://selnoto.example/software/mbox-to-pdf";
        public string HelpUrl { get; } = "https://selnoto.example/help";
        public string BuyUrl { get; } = "https://selnoto.example/buy/mbox-to-pdf";
        public string Description { get; } =
            "MBOX to PDF Converter is a professional tool by SelnoTo that converts MBOX email " +
            "files to PDF with ease. Supports Gmail, Thunderbird, Apple Mail, and all major MBOX " +
            "formats — 100% offline, no data ever leaves your device.";

        public RelayCommand OpenWebsiteCommand { get; }
        public RelayCommand OpenHelpCommand { get; }
        public RelayCommand OpenBuyCommand { get; }

        public AboutViewModel()
        {
            OpenWebsiteCommand = new RelayCommand(() => OpenUrl(Website));
            OpenHelpCommand = new RelayCommand(() => OpenUrl(HelpUrl));
            OpenBuyCommand = new RelayCommand(() => OpenUrl(BuyUrl));
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute = true lets a URL string open in the registered handler instead of
            // being started as a program; the empty catch discards any launch failure.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
