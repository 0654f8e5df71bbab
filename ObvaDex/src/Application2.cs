/*
 * Provides process-wide application services. It resolves a main assembly, which defaults to the
 * entry assembly, and reads the product, title and configuration from that assembly's attributes.
 * It finds a per-user registry key under HKEY_CURRENT_USER named by company, product and formatted
 * version. When that key is missing, it copies values forward from the newest older version before
 * creating a key. It also shows error boxes and runs the WinForms message loop, sending failures
 * to AppMessage.TrySend. All state sits in static fields that are filled lazily on first use and
 * then cached.
 */
namespace ObvaDex
{
    using System;
    using System.Data;
    using Microsoft.Win32;
    using System.Reflection;
    using System.Resources;
    using Glue;
    using System.Threading;
    using System.Windows.Forms;
    using GlueW32;

    public class Application2
    {
        private static Assembly _assembly = null;
        private static Version _ver = null;
        private static AssemblyProductAttribute _product = null;
        private static AssemblyTitleAttribute _title = null;
        private static AssemblyConfigurationAttribute _configuration = null;
        public static string NeutralCompanyName = "Glue Software";
        /// <summary>
        /// Each step has its own empty catch, so a failure in one still lets the other run and
        /// never escapes the type initializer. Calling any static member, even the empty
        /// InitializeThreadExceptionHandler, runs this constructor once and so attaches the
        /// ThreadException hook.
        /// </summary>
        static Application2()
        {
            try
            {
                FpControl.Reset();
            }
            catch (Exception)
            {
            }
            try
            {
                InitializeThreadExceptionHandlerCore();
            }
            catch (Exception)
            {
            }
        }

        public static Assembly MainAssembly
        {
            get
            {
                EnsureLoad();
                return _assembly;
            }
        }

        /// <summary>
        /// Only the first assignment is accepted; a second call throws. Attributes the assembly
        /// lacks are cached as null, and the readers below fall back for them. EnsureLoad also
        /// comes through here, so a null entry assembly raises ArgumentNullException.
        /// </summary>
        public static void SetMainAssembly(Assembly value)
        {
            if (_assembly != null)
                throw new InvalidOperationException("MainAssembly can set only once");
            if (value == null)
                throw new ArgumentNullException("value", "MainAssembly cannot be null");
            _assembly = value;
            _product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(_assembly, typeof(AssemblyProductAttribute));
            _title = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(_assembly, typeof(AssemblyTitleAttribute));
            _configuration = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(_assembly, typeof(AssemblyConfigurationAttribute));
        }
        public static bool HasMainAssembly
        {
            get
            {
                return _assembly != null;
            }
        }
        private static void EnsureLoad()
        {
            if (_assembly == null)
                SetMainAssembly(Assembly.GetEntryAssembly());
        }
        public static string ProductName
        {
            get
            {
                EnsureLoad();
                // Without a product attribute the assembly's name stands for the product.
                return (_product != null) ? _product.Product : _assembly.GetName().Name;
            }
        }
        /// <summary>
        /// Cached on first read and not refreshed, so it always reflects the main assembly seen at
        /// that moment.
        /// </summary>
        public static Version ProductVersion
        {
            get
            {
                if (_ver == null)
                {
                    EnsureLoad();
                    _ver = _assembly.GetName().Version;
                }
                return _ver;
            }
        }

        private static string GetProductVersion(string format)
        {
            Version ver = ProductVersion;
            return string.Format(format, ver.Major, ver.Minor, ver.Build, ver.Revision);
        }

        public static string Title
        {
            get
            {
                EnsureLoad();
                // A missing or empty title falls back to ProductName, which itself falls back to
                // the assembly name.
                if (_title == null || _title.Title.Length == 0)
                    return ProductName;
                return _title.Title;
            }
        }

        public static string Configuration
        {
            get
            {
                EnsureLoad();
                if (_configuration == null || _configuration.Configuration.Length == 0)
                    return null;
                return _configuration.Configuration;
            }
        }
        /// <summary>
        /// Reads the version of the assembly containing this class, not the main assembly.
        /// </summary>
        public static Version ObvaDexVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
        public static readonly string DefaultUserAppDataRegistryFormat = "\\{0}.{1}.{2}";
        private static string _UserAppDataRegistryFormat = DefaultUserAppDataRegistryFormat;
        public static string UserAppDataRegistryFormat
        {
            get
            {
                return _UserAppDataRegistryFormat;
            }
            // Clearing _key makes the next registry access resolve a key under the new format.
            set
            {
                _UserAppDataRegistryFormat = value;
                _key = null;
            }
        }
        private static RegistryKey _key = null;
        /// <summary>
        /// Resolved once and reused. Resolution opens the key, takes over an older version's
        /// values, or creates the key, in that order.
        /// </summary>
        public static RegistryKey UserAppDataRegistry
        {
            get
            {
                if (_key != null)
                    return _key;
                _key = GetUserAppDataRegistry(UserAppDataRegistryFormat);
                return _key;
            }
        }
        /// <summary>
        /// Only opens an existing key and never takes over or creates one. A found key is cached,
        /// so a later UserAppDataRegistry read reuses it and leaves RegistryTakeOverVersion null.
        /// </summary>
        public static bool UserAppDataRegistryExists
        {
            get
            {
                if (_key != null)
                    return true;
                _key = GetUserAppDataRegistry(UserAppDataRegistryFormat, null, false);
                return _key != null;
            }
        }
        private static Version _RegistryTakeOverVersion = null;
        /// <summary>
        /// The take-over version is set only as a side effect of the first key resolution. Reading
        /// UserAppDataRegistry triggers that resolution. The result stays null when the key already
        /// existed or was newly created empty.
        /// </summary>
        public static Version RegistryTakeOverVersion
        {
            get
            {
                if (_key != null)
                    return _RegistryTakeOverVersion;
                RegistryKey key = UserAppDataRegistry;
                return _RegistryTakeOverVersion;
            }
        }
        private static string UserAppDataRegistryKeyNameRoot
        {
            get
            {
                return @"Software\" + NeutralCompanyName + @"\" + ProductName;
            }
        }
        private static RegistryKey GetUserAppDataRegistry(string format, string subKey, bool fCreate)
        {
            string name = UserAppDataRegistryKeyNameRoot + GetProductVersion(format);
            if (subKey != null && subKey.Length > 0)
                name = name + "\\" + subKey;
            return fCreate ? Registry.CurrentUser.CreateSubKey(name) : Registry.CurrentUser.OpenSubKey(name, true);
        }
        private static RegistryKey TakeOverVersionedRegistry(string format)
        {
            RegistryKey root = Registry.CurrentUser.OpenSubKey(UserAppDataRegistryKeyNameRoot, true);
            if (root == null)
                return null;
            try
            {
                string best = null;
                Version current = ProductVersion;
                Version bestVer = null;
                foreach (string n in root.GetSubKeyNames())
                {
                    try
                    {
                        Version cur = new Version(n);
                        if (cur >= current)
                            continue;
                        if (bestVer == null || cur > bestVer)
                        {
                            best = n;
                            bestVer = cur;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // With no older version key, a "Reg" value on the product root means the root
                // itself holds the settings. They are copied from there, and the take-over version
                // is recorded as 0.0.0.0.
                if (best == null)
                {
                    if (root.GetValue("Reg") != null)
                    {
                        _RegistryTakeOverVersion = new Version(0, 0, 0, 0);
                        return TakeOverVersionedRegistry(format, root);
                    }
                    return null;
                }
                _RegistryTakeOverVersion = bestVer;
                // The old key is opened read-only and closed after copying. The root closes in the
                // outer finally, and the returned key is a separate handle.
                RegistryKey old = root.OpenSubKey(best);
                try
                {
                    return TakeOverVersionedRegistry(format, old);
                }
                finally
                {
                    old.Close();
                }

            }
            finally
            {
                root.Close();
            }
        }

        /// <summary>
        /// Copies only the old key's own values, not its subkeys. Values with the same name in the
        /// target are overwritten.
        /// </summary>
        private static RegistryKey TakeOverVersionedRegistry(string format, RegistryKey old)
        {
            RegistryKey key = GetUserAppDataRegistry(format, null, true);
            foreach (string n in old.GetValueNames())
            {
                object val = old.GetValue(n);
                key.SetValue(n, val);
            }
            return key;
        }
        internal static RegistryKey GetUserAppDataRegistry(string format)
        {
            // A null format means the currently configured format.
            if (format == null)
                format = _UserAppDataRegistryFormat;
            RegistryKey key = GetUserAppDataRegistry(format, null, false);
            if (key != null)
                return key;
            key = TakeOverVersionedRegistry(format);
            if (key != null)
                return key;
            return GetUserAppDataRegistry(format, null, true);
        }
        public static DialogResult ShowError(IWin32Window owner, String message, Exception err)
        {
            return ShowError(owner, message, err, MessageBoxButtons.OK);
        }
        /// <summary>
        /// A message containing "{0}" gets err.Message substituted there. Otherwise the resource
        /// detail text and the message are appended. For example, "Cannot save {0}" with "Disk
        /// full" becomes "Cannot save Disk full". Only after the box closes, and only with an
        /// exception present while Ctrl and Shift are held, is the report also passed to
        /// AppMessage.TrySend.
        /// </summary>
        public static DialogResult ShowError(IWin32Window owner, String message, Exception err, MessageBoxButtons buttons)
        {
            if (err != null)
            {
                if (message.IndexOf("{0}") >= 0)
                    message = string.Format(message, err.Message);
                else
                    message = message + Resources.GetString("ShowErrorDetail") + err.Message;
            }
            DialogResult dr = MessageBox.Show(owner, message, Title, buttons, MessageBoxIcon.Error);
            if (err != null && Application2.IsHiddenKeyPressed)
                AppMessage.TrySend(owner, message, err);
            return dr;
        }
        public static DialogResult ShowError(IWin32Window owner, String message)
        {
            return ShowError(owner, message, null);
        }
        public static bool IsHiddenKeyPressed
        {
            get
            {
                // Both Shift and Control must be down, and other modifiers such as Alt do not
                // affect the result.
                return ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) == (Keys.Shift | Keys.Control));
            }
        }
        public static void InitializeThreadExceptionHandler()
        {
        }
        private static void InitializeThreadExceptionHandlerCore()
        {
            Application.ThreadException += new ThreadExceptionEventHandler(OnThreadException);
        }
        /// <summary>
        /// Exceptions on the UI thread are passed to TrySend with no owner window.
        /// </summary>
        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Exception err = e.Exception;
            AppMessage.TrySend(null, err);
        }
        public static void Run(ApplicationContext ctx)
        {
            // The context is checked before the loop starts, so a null one throws instead of being
            // reported. A failure inside the loop is reported with ctx.MainForm as owner, which
            // may be null.
            if (ctx == null)
                throw new ArgumentNullException("ApplicationContext");
            try
            {
                Application.Run(ctx);
            }
            catch (Exception err)
            {
                AppMessage.TrySend(ctx.MainForm, err);
            }
        }
        public static void Run(Form mainForm)
        {
            try
            {
                Application.Run(mainForm);
            }
            catch (Exception err)
            {
                // A form already disposed when the exception surfaces cannot serve as the owner,
                // so the report goes out unowned.
                if (mainForm.IsDisposed)
                    mainForm = null;
                AppMessage.TrySend(mainForm, err);
            }
        }
        /// <summary>
        /// The type must derive from Form and have a public parameterless constructor. Failures in
        /// creating it are reported like loop failures, with no owner.
        /// </summary>
        public static void Run(Type mainFormType)
        {
            Form mainForm = null;
            try
            {
                mainForm = (Form)Activator.CreateInstance(mainFormType);
                Application.Run(mainForm);
            }
            catch (Exception err)
            {
                if (mainForm != null && mainForm.IsDisposed)
                    mainForm = null;
                AppMessage.TrySend(mainForm, err);
            }
        }
    }
}
