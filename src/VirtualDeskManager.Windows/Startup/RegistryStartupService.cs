using Microsoft.Win32;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;

namespace VirtualDeskManager.Windows.Startup
{
    /// <summary>
    /// Manages VDesk's own launch through the per-user Run key, under the value name <see
    /// cref="ValueName"/>.
    /// </summary>
    public sealed class RegistryStartupService : IStartupService
    {
        /// <summary>
        /// The per-user Run key.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private const string ValueName = "VirtualDeskManager";

        private readonly IAppLogger _logger;

        public RegistryStartupService(IAppLogger? logger = null)
            => _logger = logger ?? NullAppLogger.Instance;

        /// <summary>
        /// The Run entry needs the executable path; without it Enable has nothing to write.
        /// </summary>
        public bool IsSupported => !string.IsNullOrEmpty(Environment.ProcessPath);

        public bool IsEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                // An empty string value counts as disabled.
                return key?.GetValue(ValueName) is string v && v.Length > 0;
            }
            catch (Exception ex)
            {
                _logger.Error("NativeApiError", ex, ("Where", nameof(IsEnabled)));
                return false;
            }
        }

        public Task EnableAsync()
        {
            try
            {
                var exe = Environment.ProcessPath;
                // Does nothing at all when the path is unknown, matching IsSupported being false.
                if (string.IsNullOrEmpty(exe))
                    return Task.CompletedTask;

                // Creates the Run key if absent and opens it writable.
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);

                // The value is the command line Windows itself splits: an executable inside quotes,
                // then an argument. "--minimized" means start in the tray, which is what a login
                // launch should do.
                key?.SetValue(ValueName, $"\"{exe}\" --minimized", RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                _logger.Error("NativeApiError", ex, ("Where", nameof(EnableAsync)));
            }

            return Task.CompletedTask;
        }

        public Task DisableAsync()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                // A missing key or value is not an error: false suppresses the throw when the
                // value is absent.
                key?.DeleteValue(ValueName, false);
            }
            catch (Exception ex)
            {
                _logger.Error("NativeApiError", ex, ("Where", nameof(DisableAsync)));
            }

            return Task.CompletedTask;
        }
    }
}
