/*
 * Runs the program's non-public Main once on a background STA thread, pointed at a fresh temp data
 * folder, and keeps the main window it creates. Helpers read private fields by reflection and send
 * reads and clicks to the UI thread through Window.Invoke, so Window must be set before any of
 * them runs. Until polls such reads while the UI changes, and Text, Row and Log turn dialogs, rows
 * and the log into strings to check. Version, Item and Package build test inputs.
 */
namespace TelraRo.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentUI;
    using QuadaRoNetworkLibrary.EasyLanguage;
    using TalsaNia;

    /// <summary>
    /// The program as Program.Main runs it, on a UI thread of its own, with the log window on and a
    /// data folder of its own. MainForm never unwires the singletons' events, so one run serves
    /// every test.
    /// </summary>
    public static class Running
    {
        /// <summary>
        /// The N format gives 32 hex digits with no dashes, so each test process gets its own
        /// folder.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "telraro-" + Guid.NewGuid().ToString("N"));
        public static readonly Thread UiThread;
        public static readonly MainForm Window;

        static Running()
        {
            // Set before the UI thread starts, so Main already sees it.
            Environment.SetEnvironmentVariable("QUADARO_DATA", Data);
            Properties.Settings.Default["EnableLog"] = true;
            // Windows Forms needs the STA apartment set before Start, and IsBackground lets the
            // test process exit while the message loop still runs.
            UiThread = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.IsBackground = true;
            UiThread.Start();
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 30 seconds until a LogTraceListener in Trace.Listeners
            // exposes the form; after that Window stays null.
            while (Window == null && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(20);
                LogTraceListener listener = Trace.Listeners.OfType<LogTraceListener>().FirstOrDefault();
                Window = listener == null ? null : (MainForm)listener.MainForm;
            }
        }

        public static AgentUI Dashboard
        {
            get { return Get<AgentUI>(Window, "agentUI"); }
        }

        public static T Get<T>(object owner, string field)
        {
            // The field must be declared on the owner's own runtime type, since private fields of
            // a base class are not found this way.
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static T Ui<T>(Func<T> read)
        {
            // Invoke blocks until the UI thread has run the delegate and returns its result as
            // object, hence the cast.
            return (T)Window.Invoke(read);
        }

        public static void Ui(Action action)
        {
            Window.Invoke(action);
        }

        /// <summary>
        /// Waits, reading on the UI thread, until the condition holds.
        /// </summary>
        public static void Until(string what, Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // After 20 seconds of false results the wait ends in a TimeoutException naming what.
            while (!Ui(condition))
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                {
                    throw new TimeoutException("Waited in vain for: " + what);
                }
                Thread.Sleep(20);
            }
        }

        public static bool Shown(string dialog)
        {
            return Get<Form>(Dashboard, dialog).Visible;
        }

        public static string Text(string dialog)
        {
            Form form = Get<Form>(Dashboard, dialog);
            // List boxes give their items, other controls their Text, in the order All yields; a
            // form titled Done holding one label Saved gives "Done Saved".
            return form.Text + " " + string.Join(" ", All(form).Select(c => c is ListBox ? string.Join(" ", ((ListBox)c).Items.Cast<object>()) : c.Text));
        }

        public static void Click(Control root, string button)
        {
            Ui(() =>
            {
                ((Form)root).Show();
                // First throws when no button under the form has exactly this text.
                All(root).OfType<Button>().First(b => b.Text == button).PerformClick();
            });
        }

        public static void ClickRow(string item, string button)
        {
            Ui(() =>
            {
                // Shows the dashboard and selects the row in one UI call, before Click looks up
                // the button.
                Dashboard.ShowDashboard();
                Get<ListView>(Dashboard, "listViewItems").Items[item].Selected = true;
            });
            Click(Dashboard, button);
        }

        /// <summary>
        /// The row's cells, or null when the dashboard has no row for the item.
        /// </summary>
        public static string[] Row(string item)
        {
            // The string indexer finds the row by key and yields null when none has it.
            ListViewItem row = Get<ListView>(Dashboard, "listViewItems").Items[item];
            return row == null ? null : row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
        }

        public static string Log()
        {
            return Get<TextBox>(Get<LogForm>(Window, "logForm"), "textBoxLog").Text;
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth-first, each control before its children, so nested controls are found too.
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static Strategy Version(string item, int id, VersionStatus status, params int[] tradingApps)
        {
            // One id feeds several fields: id 3 for item Alpha gives name "Alpha v3", number
            // "1.3", decorated "v1.3".
            return new Strategy()
            {
                Name = item + " v" + id,
                ItemName = item,
                Number = "1." + id,
                DecoratedNumber = "v1." + id,
                StrategyID = id,
                StatusValue = status,
                StatusID = id,
                Components = tradingApps.Select(p => new Component() { whType = Services.WH_APPLICATION, ProgId = p }).ToList()
            };
        }

        public static Item Item(string name, params Strategy[] versions)
        {
            return new Item() { Name = name, Versions = versions.ToList() };
        }

        /// <summary>
        /// A package on the package server, with the given files.
        /// </summary>
        public static void Package(int id, params string[] files)
        {
            Directory.CreateDirectory(Path.Combine(Data, "packages", id.ToString()));
            foreach (string file in files)
            {
                // Each file's content is its own name, so Package(7, "a.dll") writes a.dll holding
                // "a.dll".
                File.WriteAllText(Path.Combine(Data, "packages", id.ToString(), file), file);
            }
        }
    }
}
