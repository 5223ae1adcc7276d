using MboxToPDF.ViewModels.Base;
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
            ActivateLicenseCommand = new RelayCommand(() => { });

            DeactivateLicenseCommand = new RelayCommand(() => { });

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
    }
}
