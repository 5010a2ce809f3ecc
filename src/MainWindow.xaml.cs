/*
 * Runs a one-window setup that installs, repairs or removes three content sets into a data folder.
 * The content sets are bundled as embedded zip resources, and the data folder is read from the
 * 32-bit LocalMachine registry view. The constructor reads that folder and an installed flag, and
 * Loaded turns the flag into the preselected action. The radio-button handlers change the pending
 * action, and btnAction_Click runs Install or Remove, then turns the same button into a quit
 * action. Both Install and Remove drive a progress bar, flush the UI after each step, and end by
 * writing or deleting the registry flag that the next start reads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO.Compression;
using System.Windows.Controls;

namespace Streckenbauer
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A no-op sent through the Dispatcher at Background priority, so render work queued at
        /// higher priority runs first. The long work runs on the UI thread, so without these calls
        /// the progress bar and message border would not repaint until it ends.
        /// </summary>
        private readonly Action _emptyDelegate = delegate { };

        /// <summary>
        /// The operation btnAction_Click will run. None keeps that button disabled through
        /// EnableActionButton.
        /// </summary>
        private ButtonAction _action = ButtonAction.None;
        /// <summary>
        /// Root of the data folder, or null when the registry key or value is missing, in which
        /// case the constructor closes the window.
        /// </summary>
        private string _install_base;
        /// <summary>
        /// True when the registry flag holds a non-zero int. It makes Loaded pick Repair over
        /// Install and chooses the wording of Install's final message.
        /// </summary>
        private bool _isInstalled;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Loaded fires after the constructor has returned, so the handler sees the registry
            // fields read below.
            Loaded += MainWindow_Loaded;

            // Registry32 opens the 32-bit view, so a 64-bit process sees the same key a 32-bit
            // program writes.
            using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey rks = rk.OpenSubKey(@"Software\Zusi3"))
                {
                    if (rks != null)
                    {
                        _install_base = rks.GetValue("DatenVerzeichnis") as string;
                        // A missing value defaults to 0, meaning not installed. The cast expects a
                        // DWORD, which is what Install stores when it sets the int 1.
                        _isInstalled = ((int)rks.GetValue("Eiderstedtquerbahn", 0) != 0);
                    }
                }
            }
            
            // Without a data folder there is no target for the archives, so setup ends. The
            // window is closed only after the application has shown it, as Show throws on a
            // window closed in its constructor.
            if (String.IsNullOrEmpty(_install_base))
            {
                MessageBox.Show("Zusi ist nicht installiert.", "Eiderstedquerbahn - Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                Dispatcher.BeginInvoke(new Action(Close));
            }

        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {

            // With the flag set, the install radio is relabelled for repair and removal is
            // offered; otherwise only install can be chosen. Update checks are disabled in both
            // branches.
            if (_isInstalled)
            {
                // Setting IsChecked from code does not raise Click, so the action is assigned here
                // rather than through rbtnInstall_Click.
                _action = ButtonAction.Repair;
                rbtnInstall.Content = "Reparieren";
                rbtnInstall.IsChecked = true;
                rbtnInstall.IsEnabled = true;
                rbtnCheckUpdates.IsEnabled = false;
                rbtnRemove.IsEnabled = true;
            }
            else
            {
                _action = ButtonAction.Install;
                rbtnInstall.IsChecked = true;
                rbtnInstall.IsEnabled = true;
                rbtnCheckUpdates.IsEnabled = false;
                rbtnRemove.IsEnabled = false;
            }

            EnableActionButton();
        }


        private void rbtnInstall_Click(object sender, RoutedEventArgs e)
        {
            // Resetting to None first means a click that leaves the radio unchecked disables the
            // action button. A checked click replaces a Repair chosen by Loaded with Install,
            // which btnAction_Click handles the same way.
            _action = ButtonAction.None;
            if (rbtnInstall.IsChecked == true)
            {
                _action = ButtonAction.Install;
                btnAction.Content = @"Ausführen";
            }
            EnableActionButton();
        }

        private void rbtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as rbtnInstall_Click, for the update check.
            _action = ButtonAction.None;
            if (rbtnCheckUpdates.IsChecked == true)
            {
                _action = ButtonAction.CheckUpdates;
                btnAction.Content = @"Ausführen";
            }
            EnableActionButton();
        }

        private void rbtnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as rbtnInstall_Click, for removal.
            _action = ButtonAction.None;
            if (rbtnRemove.IsChecked == true)
            {
                _action = ButtonAction.Remove;
                btnAction.Content = @"Ausführen";
            }
            EnableActionButton();
        }

        private void btnAction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All choices are disabled first, because the Background-priority Invoke calls
                // inside Install and Remove let queued input run and could otherwise start a
                // second action.
                rbtnInstall.IsEnabled = false;
                rbtnCheckUpdates.IsEnabled = false;
                rbtnRemove.IsEnabled = false;
                btnAction.IsEnabled = false;

                switch (_action)
                {
                    case ButtonAction.Install:
                    case ButtonAction.Repair:
                        Install();
                        break;
                    case ButtonAction.Remove:
                        Remove();
                        break;
                    // Quit is set only at the end of a finished run; returning here skips
                    // re-enabling the controls.
                    case ButtonAction.Quit:
                        Application.Current.MainWindow.Close();
                        return;
                }

                // After a run nothing stays selected, only the remove radio is re-enabled, and the
                // button now quits.
                rbtnInstall.IsChecked = false;
                rbtnCheckUpdates.IsChecked = false;
                rbtnRemove.IsChecked = false;

                rbtnRemove.IsEnabled = true;
                _action = ButtonAction.Quit;
                btnAction.Content = @"Beenden";
                btnAction.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any exception from Install or Remove, including file or registry errors, shows
                // its full text and closes the window. Files extracted before the failure stay
                // where they are.
                MessageBox.Show(ex.ToString(), "Eiderstedtquerbahn - Setup");
                Close();
            }

        }

        private void EnableActionButton()
        {
            // Called after every change of _action by Loaded and the radio handlers.
            btnAction.IsEnabled = (_action != ButtonAction.None);
        }


        /// <summary>
        /// Was installieren?
        /// </summary>
        private void Install()
        {

            // Entries across all three archives are counted first so one progress bar spans the
            // whole install. For example, 10, 30 and 60 entries give num_files 100, and each entry
            // adds one percent.
            int num_files = 0;
            int counted_files = 0;

            Assembly assembly = Assembly.GetExecutingAssembly();

            // Each resource stream is opened once for counting and again for extracting. Passing
            // leaveOpen false lets disposing the archive close its stream.
            using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream("Streckenbauer.Resources.eta150.zip"), ZipArchiveMode.Read, false))
            {
                num_files += archive.Entries.Count;
            }

            using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream("Streckenbauer.Resources.rt_marschbahn.zip"), ZipArchiveMode.Read, false))
            {
                num_files += archive.Entries.Count;
            }

            using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream("Streckenbauer.Resources.tt_marschbahn.zip"), ZipArchiveMode.Read, false))
            {
                num_files += archive.Entries.Count;
            }

            brdMessage.Visibility = Visibility.Collapsed;
            brdMessage.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            pbarProgress.Visibility = Visibility.Visible;
            pbarProgress.Value = 0;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            //
            // Triebzug ETA150
            //

            string destination_path = Path.Combine(_install_base, @"RollingStock\Deutschland\Epoche3\Akkutriebwagen\BRD\ETA150");
            // The existing vehicle folder is moved to a .alt backup only when no backup exists
            // yet. A repair or second install therefore keeps the first backup instead of
            // replacing it with installed content, and Remove moves it back.
            string backup_path= destination_path + ".alt";

            if (Directory.Exists(destination_path) && !Directory.Exists(backup_path))
            {
                Directory.Move(destination_path, backup_path);
            }

            using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream("Streckenbauer.Resources.eta150.zip"), ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Directory entries have length 0 and are skipped, as are zero-byte files.
                    // Folders come from the file paths below, so folders that are empty in the
                    // archive are not created.
                    if (entry.Length > 0)
                    {
                        // Zip names use forward slashes; replacing them gives a Windows path whose
                        // parent folder is created before extracting with overwrite on.
                        string entry_path = Path.Combine(destination_path, entry.FullName).Replace('/', '\\');
                        string entry_dir = Path.GetDirectoryName(entry_path);
                        if (!Directory.Exists(entry_dir)) Directory.CreateDirectory(entry_dir);
                        entry.ExtractToFile(entry_path, true);
                    }

                    // Every entry is counted, skipped ones included, so the bar reaches exactly
                    // 100 after the last archive.
                    counted_files++;
                    // Multiplying before the integer division keeps precision: entry 37 of 150
                    // gives 3700 / 150 = 24.
                    pbarProgress.Value = (counted_files * 100) / num_files;
                    pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);
                }
            }


            //
            // Strecke
            //

            destination_path = Path.Combine(_install_base, @"Routes\Deutschland\Marschbahn");

            // Route and timetable folders get no backup. Files with the same names are
            // overwritten, and other files already there stay.
            using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream("Streckenbauer.Resources.rt_marschbahn.zip"), ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Length > 0)
                    {
                        string entry_path = Path.Combine(destination_path, entry.FullName).Replace('/', '\\');
                        string entry_dir = Path.GetDirectoryName(entry_path);
                        if (!Directory.Exists(entry_dir)) Directory.CreateDirectory(entry_dir);
                        entry.ExtractToFile(entry_path, true);
                    }

                    counted_files++;
                    pbarProgress.Value = (counted_files * 100) / num_files;
                    pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);
                }
            }

            //
            // Fahrplan
            //

            destination_path = Path.Combine(_install_base, @"Timetables\Deutschland\Marschbahn");

            using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream("Streckenbauer.Resources.tt_marschbahn.zip"), ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Length > 0)
                    {
                        string entry_path = Path.Combine(destination_path, entry.FullName).Replace('/', '\\');
                        string entry_dir = Path.GetDirectoryName(entry_path);
                        if (!Directory.Exists(entry_dir)) Directory.CreateDirectory(entry_dir);
                        entry.ExtractToFile(entry_path, true);
                    }

                    counted_files++;
                    pbarProgress.Value = (counted_files * 100) / num_files;
                    pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);
                }
            }

            pbarProgress.Visibility = Visibility.Collapsed;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            // The flag is written last, so it is set only after all three archives extracted
            // without an exception.
            using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey rks = rk.OpenSubKey(@"Software\Zusi3", true))
                {
                    rks.SetValue("Eiderstedtquerbahn", 1);
                }
            }

            // _isInstalled still holds the value read at start, so the text tells whether this run
            // repaired or freshly installed.
            textBlock.Text = _isInstalled ? "Die Eiderstedtquerbahn wurde repariert." : "Die Eiderstedtquerbahn wurde installiert.";
            brdMessage.Visibility = Visibility.Visible;

            return;
        }


        private void Remove()
        {
            // Four fixed steps, each adding 25 to the bar: delete the vehicles, restore their
            // backup, delete the route, delete the timetable.
            int num_steps = 4;
            int counted_steps = 0;

            brdMessage.Visibility = Visibility.Collapsed;
            brdMessage.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            pbarProgress.Visibility = Visibility.Visible;
            pbarProgress.Value = 0;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            string target_dir= Path.Combine(_install_base, @"RollingStock\Deutschland\Epoche3\Akkutriebwagen\BRD\ETA150");
            if (Directory.Exists(target_dir)) Directory.Delete(target_dir, true);
            counted_steps++;
            pbarProgress.Value = (counted_steps * 100) / num_steps;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            string backup_dir = target_dir + ".alt";
            // The backup is restored only after the delete above, since Directory.Move throws when
            // the target folder already exists.
            if (Directory.Exists(backup_dir)) Directory.Move(backup_dir, target_dir);
            counted_steps++;
            pbarProgress.Value = (counted_steps * 100) / num_steps;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            target_dir = Path.Combine(_install_base, @"Routes\Deutschland\Marschbahn");
            if (Directory.Exists(target_dir)) Directory.Delete(target_dir, true);
            counted_steps++;
            pbarProgress.Value = (counted_steps * 100) / num_steps;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            target_dir = Path.Combine(_install_base, @"Timetables\Deutschland\Marschbahn");
            if (Directory.Exists(target_dir)) Directory.Delete(target_dir, true);
            counted_steps++;
            pbarProgress.Value = (counted_steps * 100) / num_steps;

            pbarProgress.Visibility = Visibility.Collapsed;
            pbarProgress.Dispatcher.Invoke(DispatcherPriority.Background, _emptyDelegate);

            using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey rks = rk.OpenSubKey(@"Software\Zusi3", true))
                {
                    // DeleteValue without a throwOnMissing argument throws when the value is
                    // absent; btnAction_Click then shows the error and closes the window.
                    rks.DeleteValue("Eiderstedtquerbahn");
                }
            }

            textBlock.Text = "Die Eiderstedtquerbahn wurde entfernt.";
            brdMessage.Visibility = Visibility.Visible;

            return;
        }

        /// <summary>
        /// None keeps the action button disabled, Repair runs the same code as Install, and Quit is
        /// set only after a finished run.
        /// </summary>
        private enum ButtonAction { None, Install, Repair, CheckUpdates, Remove, Quit };
    }
}
