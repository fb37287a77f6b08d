/*
 * Tests that drive the main form's menus, event grid and task dialogs with simulated clicks and
 * key presses, then check the stored settings, the rows shown and the dialog results. Answer
 * starts a 50 ms Windows Forms timer and then calls a method that shows a modal dialog. That
 * dialog's own message loop fires the timer, whose tick finds the newest modal form and hands it
 * to a drive delegate. Find walks the whole control tree, MenuItem looks one level into the menu
 * strip, and SendKey sends a key down first as a dialog key, then to the window. The first test
 * changes user settings and restores and saves them in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using DrameMex.Answer.Logging;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.WindowsControls;
using MadLinkDataUpdater.Properties;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class DialogTests
    {
        public DialogTests()
        {
            // Reads TestEnvironment.DataPath and discards the value, so its getter runs before any
            // form is built.
            _ = TestEnvironment.DataPath;
        }

        [Fact]
        public void OptionsMenu_KeepsAtMostTheAcceptedEventCount_AndLeavesEventLogWritingOffOnNo()
        {
            // Both settings are kept as one tuple so that the finally block can put them back
            // together.
            var saved = (Settings.Default.EventLogInfoListMaxCount, Settings.Default.IsEventLogWriteEnabled);
            // Writing starts off, so the later click on the event-log item has to ask about
            // turning it on, and answering No must leave it off.
            Settings.Default.IsEventLogWriteEnabled = false;
            try
            {
                using (var form = new MainForm(new Logger()))
                {
                    // The three values go in order into the same open dialog: "15" is under the
                    // minimum and "abc" is not a number, so both must be rejected; "40" is
                    // accepted and closes the dialog.
                    Answer(MenuItem(form, "mnuOptionsNumberOfEventsToDisplay").PerformClick, dialog =>
                    {
                        foreach (var text in new[] { "15", "abc", "40" })
                        {
                            // Checked at the start of each pass, this shows that the value
                            // rejected in the pass before did not close the dialog.
                            Assert.Equal(DialogResult.None, dialog.DialogResult);
                            Find<TextBox>(dialog).Single().Text = text;
                            Click(dialog, "OK");
                            // A rejected value must show a visible label with exactly this text;
                            // "40" is exempt because the dialog has closed by then.
                            Assert.True(text == "40" || Find<Label>(dialog).Any(label => label.Visible && label.Text == "Number must be 20 or greater."));
                        }
                    });
                    // A new Settings instance loads the stored user settings instead of the
                    // in-memory Settings.Default, so the OK handler must have saved the value.
                    Assert.Equal(40, new Settings().EventLogInfoListMaxCount); // as read after a restart

                    form.Show();
                    // 45 events with rising times go past the cap of 40 by five, so the grid must
                    // drop five of them.
                    for (var i = 0; i < 45; i++)
                    {
                        form.CollectEventInfo(new LogEvent { EventDateUtc = DateTime.UtcNow.AddMinutes(i), EventText = $"Event {i}" });
                    }

                    Assert.Equal(40, Find<DataGridViewEx>(form).Single().RowCount);

                    var writeToEventLog = MenuItem(form, "mnuOptionsWriteToEventLog");
                    // "&No" is the button's text with its mnemonic marker.
                    Answer(writeToEventLog.PerformClick, dialog => Click(dialog, "&No"));
                    // The menu item's check mark and the setting must both still be off.
                    Assert.False(writeToEventLog.Checked || Settings.Default.IsEventLogWriteEnabled);
                }
            }
            finally
            {
                (Settings.Default.EventLogInfoListMaxCount, Settings.Default.IsEventLogWriteEnabled) = saved;
                // Saves after restoring, so the stored user settings do not keep the value of 40.
                Settings.Default.Save();
            }
        }

        [Fact]
        public void EnterOnAnEvent_OpensItsDetail_AndEscapeHidesTheMainWindow()
        {
            using (var form = new MainForm(new Logger()))
            {
                form.Show();
                form.CollectEventInfo(new LogEvent { EventDateUtc = DateTime.UtcNow, EventText = "Older" });
                // This second event is one second newer and carries a level and a stack trace, so
                // the detail form has every field filled.
                form.CollectEventInfo(new LogEvent { EventDateUtc = DateTime.UtcNow.AddSeconds(1), EventLevel = EventLevel.Error, EventText = "Newer", StackTrace = "Detail" });
                var grid = Find<DataGridViewEx>(form).Single();
                // Row 0 is the newest event, "Newer", because the list shows the newest first.
                grid.CurrentCell = grid.Rows[0].Cells[0];

                Answer(() => SendKey(grid, Keys.Enter), dialog =>
                {
                    // Takes the read-only text boxes in control-tree order; the first is skipped
                    // and the next three must hold the level, the text and the stack trace.
                    var texts = Find<TextBox>(Assert.IsType<EventLogInfoForm>(dialog)).Where(textBox => textBox.ReadOnly);
                    Assert.Equal(new[] { "Error", "Newer", "Detail" }, texts.Skip(1).Select(textBox => textBox.Text));
                    SendKey(dialog, Keys.Escape);
                });

                // Closing the detail form with Escape must leave the selection on the same row.
                Assert.Equal(0, grid.CurrentCell.RowIndex);
                SendKey(form, Keys.Escape);
                // Escape on the main form must hide it without disposing it.
                Assert.False(form.Visible || form.IsDisposed);
            }
        }

        [Fact]
        public void TaskDialog_EscapeCancelsOnlyWhenAllowed_AndAnchorsBecomeLinksThatGiveTheirAddress()
        {
            // As ExitWithPrompt asks, but without cancellation: Escape and the close box do nothing.
            var result = TaskDialogResult.Cancel;
            // AllowDialogCancellation is left unset, so Escape and the close box must not dismiss
            // the dialog.
            var options = new TaskDialogOptions { CommonButtons = TaskDialogCommonButtons.YesNo, DefaultButton = TaskDialogDefaultButton.No, MainIcon = TaskDialogIcon.Warning };
            Answer(() => result = TaskDialog.Show(null, options), dialog =>
            {
                // The default button, No, must have the focus.
                Assert.Equal("&No", dialog.ActiveControl.Text);
                SendKey(dialog, Keys.Escape);
                dialog.Close();
                // Neither Escape nor Close may have shut the dialog.
                Assert.True(dialog.Visible);
                Click(dialog, "&Yes");
            });
            Assert.Equal(TaskDialogResult.Yes, result);

            // As About asks.
            var hyperlinks = new List<string>();
            // Allows cancellation and hyperlinks; "&&" in the content and the anchor tag test how
            // the text is turned into a link label.
            options = new TaskDialogOptions
            {
                AllowDialogCancellation = true,
                EnableHyperlinks = true,
                Content = "A && B\r\nLink: <a href=\"http://localhost:8731/x\">the service</a>.",
                Callback = (handle, args, data) => { hyperlinks.Add($"{args.Notification} {args.Hyperlink}"); return false; }
            };
            Answer(() => result = TaskDialog.Show(null, options), dialog =>
            {
                var label = Find<LinkLabel>(dialog).Single();
                var link = Assert.Single(label.Links.Cast<LinkLabel.Link>());
                // "&&" must show as a single "&", and the anchor must be replaced by its inner
                // text.
                Assert.Equal("A & B\r\nLink: the service.", label.Text);
                // The link's range must cover exactly the anchor's inner text.
                Assert.Equal("the service", label.Text.Substring(link.Start, link.Length));
                // OnLinkClicked is protected, so reflection raises the click as a mouse click
                // would; this must reach the Callback.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(link) });
                // Cancellation is allowed now, so Escape closes the dialog with Cancel.
                SendKey(dialog, Keys.Escape);
            });
            Assert.Equal(TaskDialogResult.Cancel, result);
            // The callback must have run exactly once: for the link, with its href.
            Assert.Equal("Hyperlink http://localhost:8731/x", Assert.Single(hyperlinks));
        }

        /// <summary>
        /// Runs show, which opens a modal dialog, and drives the dialog from a timer. A dialog the
        /// drive leaves open is closed with its Cancel button, or a task dialog's first button
        /// (Cancel, No or OK, never Yes), and the test fails.
        /// </summary>
        private static void Answer(Action show, Action<Form> drive)
        {
            // Keeps the exception from drive so that it can be thrown again on the test's own
            // path, with its stack, once the modal loop has returned.
            ExceptionDispatchInfo failure = null;
            Form dialog = null;
            // A Windows Forms timer ticks on this thread through whichever message loop is
            // running, here the modal dialog's.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The newest modal form; it is null until the dialog appears, and then the
                    // tick returns and tries again 50 ms later.
                    dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
                    if (dialog == null)
                    {
                        return;
                    }

                    // Stopped before drive runs, so each dialog is driven only once.
                    timer.Stop();
                    try
                    {
                        drive(dialog);
                        // drive must have closed the dialog itself.
                        Assert.NotEqual(DialogResult.None, dialog.DialogResult);
                    }
                    catch (Exception ex)
                    {
                        // After a failure the dialog is closed anyway so that show returns and the
                        // test does not hang.
                        failure = ExceptionDispatchInfo.Capture(ex);
                        (dialog.CancelButton ?? Find<Button>(dialog).First()).PerformClick();
                    }
                };
                timer.Start();
                // Blocks until the dialog closes; the timer does its work during this call.
                show();
            }

            // A failure inside drive is thrown only here, after the timer has been disposed.
            failure?.Throw();
            // Fails if show returned without the timer ever seeing a modal form.
            Assert.NotNull(dialog);
        }

        /// <summary>
        /// Single throws if no button, or more than one, has that exact text, mnemonic marker
        /// included.
        /// </summary>
        private static void Click(Control dialog, string text) => Find<Button>(dialog).Single(button => button.Text == text).PerformClick();

        /// <summary>
        /// Depth-first: each child comes before its own descendants, so results follow the order of
        /// the control tree.
        /// </summary>
        private static IEnumerable<T> Find<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(Find<Control>(control))).OfType<T>();

        /// <summary>
        /// Looks only at items directly under the top-level menus, and Single requires a unique
        /// name.
        /// </summary>
        private static ToolStripMenuItem MenuItem(Form form, string name) =>
            Find<MenuStrip>(form).Single().Items.OfType<ToolStripMenuItem>().SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).Single(item => item.Name == name);

        /// <summary>
        /// Delivers a key press as the message loop does: as a dialog key, or else to the window.
        /// </summary>
        private static void SendKey(Control control, Keys key)
        {
            var message = Message.Create(control.Handle, 0x0100, (IntPtr)key, IntPtr.Zero); // WM_KEYDOWN
            // PreProcessMessage returns true when the key was handled as a dialog key, for example
            // Escape by a Cancel button; otherwise the protected WndProc gets the message through
            // reflection.
            if (!control.PreProcessMessage(ref message))
            {
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { message });
            }
        }
    }
}
