/*
 * Reaches MainForm's private fields and its Navigate method by reflection, so tests can switch
 * pages, read the status and busy state, and find controls by caption or accessible name. Press
 * pumps the message loop until busy clears. Folder and Source build the on-disk fixtures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Atlas.Tests
{
    /// <summary>
    /// Drives MainForm as a person would: fills a page's fields, presses its buttons and waits
    /// for the background task to finish.
    /// </summary>
    static class Ui
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public static MainForm Open(bool fixture = true)
        {
            var ui = new MainForm(fixture); ui.Show(); Application.DoEvents();
            return ui;
        }

        public static T Get<T>(MainForm ui, string field) { return (T)typeof(MainForm).GetField(field, Private).GetValue(ui); }

        public static Control Page(MainForm ui, int index)
        {
            typeof(MainForm).GetMethod("Navigate", Private).Invoke(ui, new object[] { index }); Application.DoEvents();
            // Navigate and the pages list share an index, so the returned control is the page just
            // shown.
            return Get<List<Control>>(ui, "pages")[index];
        }

        static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

        public static T Find<T>(Control page, string text) where T : Control
        {
            // Text boxes are matched by accessible name because their Text holds what was typed;
            // First throws when nothing matches.
            return All(page).OfType<T>().First(c => c.Text == text || c.AccessibleName == text);
        }

        public static void Type(Control page, string field, string text) { Find<TextBox>(page, field).Text = text; }

        /// <summary>
        /// Presses the button and waits until the task it started has handed back its result.
        /// </summary>
        public static string Press(MainForm ui, Control page, string button)
        {
            Find<Button>(page, button).PerformClick();
            var until = DateTime.UtcNow.AddMinutes(2);
            // The form runs on the test thread with no message loop of its own, so the wait pumps
            // messages itself; it gives up after two minutes even if busy stays set.
            do { Application.DoEvents(); Thread.Sleep(10); } while (Get<bool>(ui, "busy") && DateTime.UtcNow < until);
            Application.DoEvents();
            return Get<Label>(ui, "status").Text;
        }

        public static string Folder(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Source(string root)
        {
            string source = Path.Combine(root, "source"); Directory.CreateDirectory(Path.Combine(source, "docs"));
            File.WriteAllText(Path.Combine(source, "docs", "letter.txt"), "Dear Atlas, ünïcode");
            // Byte i holds (i * 7) mod 256, so byte 40 is 24, giving a 70000-byte file with known
            // content.
            File.WriteAllBytes(Path.Combine(source, "photo.bin"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
            return source;
        }
    }
}
