using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Kartogram.Civil.Infrastructure;

namespace PrilaRel.Shared.Licensing {
    /// <summary>
    /// Панель лицензии в палитре: состояние, ключ, активация и пробный период.
    /// Сообщения идут в строку состояния палитры.
    /// </summary>
    internal sealed class LicensePanel : ObservableObject {
        private readonly ProductLicense _license;
        private readonly Action<string> _status;
        private readonly ILicenseTransport _transport;

        /// <param name="transport">null — HTTP-транспорт программы.</param>
        public LicensePanel(ProductLicense license, string title, Action<string> status, ILicenseTransport transport) {
            _license = license;
            Title = title;
            _status = status;
            _transport = transport ?? new HttpLicenseTransport();
            ActivateCommand = new RelayCommand(() => ActivateAsync(), () => !string.IsNullOrWhiteSpace(Key));
            TrialCommand = new RelayCommand(() => StartTrialAsync());
        }

        public string Title { get; }
        public string StateText => _license.StateText;
        public bool LicenseOk => _license.CanUse;

        private string _key = "";
        public string Key { get => _key; set => Set(ref _key, value); }

        public ICommand ActivateCommand { get; }
        public ICommand TrialCommand { get; }

        public void Refresh() {
            _license.Refresh();
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(LicenseOk));
        }

        public Task ActivateAsync() => PostAsync(LicenseApi.ActivatePath, Key.Trim());

        public Task StartTrialAsync() => PostAsync(LicenseApi.TrialPath, null);

        /// <summary>
        /// An accepted response is stored (a trial gets its expiry if the server sent none); a
        /// refusal leaves the licence as it was. Either way the message goes to the status line.
        /// </summary>
        private async Task PostAsync(string path, string key) {
            var request = new LicenseRequest { Product = _license.Product, Version = _license.Version, Key = key, Machine = Environment.MachineName };
            LicenseResponse response = await _transport.PostAsync(path, request);
            if (!response.Accepted) {
                _status(response.Message);
                return;
            }
            if (path == LicenseApi.TrialPath) {
                response.Kind = LicenseKind.Trial;
                response.Expires = response.Expires ?? DateTime.UtcNow.AddDays(LicenseApi.TrialDays);
            }
            _license.Store(response);
            Refresh();
            _status(response.Message ?? StateText);
        }
    }
}
