using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Views.Dialogs;
using System.Diagnostics;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// View model behind the licence screen. The displayed details are fixed strings, and the
    /// status text and colours follow IsActivated.
    /// </summary>
    public class LicenseViewModel : ViewModelBase
    {
        private string _licenseKey = string.Empty;
        private bool _isActivated;

        public string LicenseKey
        {
            get => _licenseKey;
            set => SetProperty(ref _licenseKey, value);
        }

        public bool IsActivated
        {
            get => _isActivated;
            set 
            { 
                // The status text and both colours derive from IsActivated, so they are raised
                // together with it.
                SetProperty(ref _isActivated, value);
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(StatusBadgeBg));
            }
        }

        public string LicensedTo { get; } = "Professional User";
        public string LicenseType { get; } = "Professional Edition";
        public string ValidUntil { get; } = "31-12-2025";
        public string DevicesUsed { get; } = "100 / 100";

        public string StatusText => IsActivated ? "Active" : "Inactive";
        public string StatusColor => IsActivated ? "#10B981" : "#EF4444";
        public string StatusBadgeBg => IsActivated ? "#D1FAE5" : "#FEE2E2";

        public RelayCommand ActivateLicenseCommand { get; }
        public RelayCommand DeactivateLicenseCommand { get; }
        public RelayCommand BuyLicenseCommand { get; }

        public LicenseViewModel()
        {
            ActivateLicenseCommand = new RelayCommand(ActivateLicense);

            DeactivateLicenseCommand = new RelayCommand(() =>
            {
                IsActivated = false;
                LicenseKey = string.Empty;
            });

            // Any failure to launch the browser is swallowed, so the button simply does nothing.
            BuyLicenseCommand = new RelayCommand(() =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://shop.example/buy/mbox-to-pdf")
                    {
                        UseShellExecute = true
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Only the licence server can activate a key; a refusal leaves IsActivated false, so the
        /// free quota stays in force.
        /// </summary>
        private void ActivateLicense()
        {
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                AppDialog.ShowWarning("Please enter your licence key.", "Licence");
                return;
            }

            if (LicenseServerClient.TryActivate(LicenseKey.Trim(), out var message))
                IsActivated = true;
            else
                AppDialog.ShowError("Activation failed:\n\n" + message, "Licence");
        }
    }
}
