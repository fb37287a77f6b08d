/*
 * Shows a modal message window with a title, a bold main instruction, content text with optional
 * links, and OK or Yes/No/Cancel buttons, and returns the answer as a TaskDialogResult. Show
 * builds a private form from the options, runs it as a dialog over the owner and maps its
 * DialogResult back. Each button click marks the form answered before setting its result.
 * OnFormClosing uses that flag together with AllowDialogCancellation to decide whether the close
 * box may dismiss the form, and Escape is ignored unless cancellation is allowed. Clicked links in
 * the content go to the options' Callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    /// <summary>
    /// A message window laid out as the Windows task dialog is, built from plain Windows Forms so
    /// that it runs on every system.
    /// </summary>
    public static class TaskDialog
    {
        /// <summary>
        /// Matches an anchor with a double-quoted href and captures the address. It captures the
        /// link text lazily, up to the first closing tag; Singleline lets that text span lines.
        /// </summary>
        private static readonly Regex AnchorPattern = new Regex("<a href=\"(?<address>[^\"]*)\">(?<text>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static TaskDialogResult Show(IWin32Window owner, TaskDialogOptions options)
        {
            using (var form = new TaskDialogForm(options))
            {
                // Centers on the owner only when it is a visible control, otherwise on the screen.
                form.StartPosition = owner is Control control && control.Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                switch (form.ShowDialog(owner))
                {
                    case DialogResult.OK:
                        return TaskDialogResult.Ok;
                    case DialogResult.Yes:
                        return TaskDialogResult.Yes;
                    case DialogResult.No:
                        return TaskDialogResult.No;
                    // Any result other than OK, Yes or No comes back as Cancel.
                    default:
                        return TaskDialogResult.Cancel;
                }
            }
        }

        public static TaskDialogResult Show(IWin32Window owner, string windowTitle, string mainInstruction, string content,
            TaskDialogCommonButtons commonButtons, TaskDialogIcon mainIcon)
        {
            return Show(owner, new TaskDialogOptions
            {
                WindowTitle = windowTitle,
                MainInstruction = mainInstruction,
                Content = content,
                CommonButtons = commonButtons,
                MainIcon = mainIcon
            });
        }

        private sealed class TaskDialogForm : Form
        {
            /// <summary>
            /// The width, in dialog units, when the options give none.
            /// </summary>
            private const int DefaultWidth = 200;
            /// <summary>
            /// Copied from AllowDialogCancellation; it gates both Escape and the close box.
            /// </summary>
            private readonly bool _allowCancellation;
            /// <summary>
            /// Set by a button click just before its result closes the form, so OnFormClosing lets
            /// that close through.
            /// </summary>
            private bool _isAnswered;

            public TaskDialogForm(TaskDialogOptions options)
            {
                _allowCancellation = options.AllowDialogCancellation;
                Text = options.WindowTitle ?? Application.ProductName;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;

                var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
                var iconWidth = 0;
                if (options.MainIcon != null)
                {
                    // Any icon given shows as the system warning icon, spanning the instruction
                    // and content rows in column 0.
                    var icon = new PictureBox { Image = SystemIcons.Warning.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize };
                    layout.Controls.Add(icon, 0, 0);
                    layout.SetRowSpan(icon, 2);
                    iconWidth = icon.Width + icon.Margin.Horizontal;
                }

                // Width is in dialog units, as the Windows task dialog takes it (a quarter of the
                // font's average character width each), and is the width of the whole dialog.
                var baseUnit = TextRenderer.MeasureText("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", Font).Width / 52F;
                // Example: an average character 6 px wide and the default 200 units give 200 × 6 /
                // 4 = 300 px. Less a 38 px icon, 16 px padding and 6, that leaves 240 px of text
                // width.
                var textWidth = (int)((options.Width > 0 ? options.Width : DefaultWidth) * baseUnit / 4) - iconWidth - layout.Padding.Horizontal - 6; // 6: the text's margins
                // Height 0 leaves height unbounded: with equal minimum and maximum width, the
                // labels wrap at exactly this width and grow downward.
                var textSize = new Size(textWidth, 0);

                if (!string.IsNullOrEmpty(options.MainInstruction))
                {
                    layout.Controls.Add(new Label
                    {
                        AutoSize = true,
                        MinimumSize = textSize,
                        MaximumSize = textSize,
                        Font = new Font(Font.FontFamily, Font.Size * 1.3F, FontStyle.Bold),
                        ForeColor = Color.Navy,
                        Text = options.MainInstruction
                    }, 1, 0);
                }

                if (!string.IsNullOrEmpty(options.Content))
                {
                    // Mnemonics are off, so an & shows as written; SetContent first turns && into
                    // &.
                    var content = new LinkLabel { AutoSize = true, MinimumSize = textSize, MaximumSize = textSize, UseMnemonic = false };
                    SetContent(content, options.Content, options.EnableHyperlinks);
                    // A click passes the form's handle and the link's address to the callback, and
                    // the callback's return value is not used.
                    content.LinkClicked += (sender, e) => options.Callback?.Invoke(Handle,
                        new TaskDialogNotificationArgs { Notification = TaskDialogNotification.Hyperlink, Hyperlink = (string)e.Link.LinkData }, null);
                    layout.Controls.Add(content, 1, 1);
                }

                // Right to left, so the buttons read Yes, No, Cancel at the right edge. Without
                // common buttons the dialog has an OK button, as the Windows task dialog does.
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) };
                if (options.CommonButtons == TaskDialogCommonButtons.None)
                {
                    AcceptButton = AddButton(buttons, "OK", DialogResult.OK);
                }
                else
                {
                    if (options.CommonButtons == TaskDialogCommonButtons.YesNoCancel)
                    {
                        AddButton(buttons, "Cancel", DialogResult.Cancel);
                    }

                    var noButton = AddButton(buttons, "&No", DialogResult.No);
                    var yesButton = AddButton(buttons, "&Yes", DialogResult.Yes);
                    // No is the default only when asked for; a null or any other value makes Yes
                    // the Enter button.
                    AcceptButton = options.DefaultButton == TaskDialogDefaultButton.No ? noButton : yesButton;
                }

                layout.Controls.Add(buttons, 0, 2);
                layout.SetColumnSpan(buttons, 2);
                Controls.Add(layout);
                // Focus starts on the default button.
                ActiveControl = (Control)AcceptButton;
            }

            /// <summary>
            /// Shows the text, where "&amp;&amp;" stands for "&amp;" as in a label. With hyperlinks
            /// enabled each anchor shows as its text, linked to its address.
            /// </summary>
            private static void SetContent(LinkLabel label, string content, bool enableHyperlinks)
            {
                // This runs before matching, so an && inside an anchor's address also becomes &.
                content = content.Replace("&&", "&");
                var text = new StringBuilder();
                var links = new List<LinkLabel.Link>();
                var position = 0;
                if (enableHyperlinks)
                {
                    // Example: "See <a href="x">help</a>." gives the text "See help." with a link
                    // at index 4, length 4, whose data is "x".
                    foreach (Match match in AnchorPattern.Matches(content))
                    {
                        // Plain text between the previous match and this one is copied first, so
                        // the link starts at the built text's current length.
                        text.Append(content, position, match.Index - position);
                        links.Add(new LinkLabel.Link(text.Length, match.Groups["text"].Length, match.Groups["address"].Value));
                        text.Append(match.Groups["text"].Value);
                        position = match.Index + match.Length;
                    }
                }

                label.Text = text.Append(content, position, content.Length - position).ToString();
                // Clearing drops any link the label held before, so without anchors none of the
                // text is a link.
                label.Links.Clear();
                links.ForEach(link => label.Links.Add(link));
            }

            private Button AddButton(FlowLayoutPanel panel, string text, DialogResult result)
            {
                var button = new Button { Text = text };
                button.Click += (sender, e) =>
                {
                    _isAnswered = true;
                    DialogResult = result;
                };
                panel.Controls.Add(button);
                return button;
            }

            protected override bool ProcessDialogKey(Keys keyData)
            {
                if (keyData == Keys.Escape)
                {
                    if (_allowCancellation)
                    {
                        DialogResult = DialogResult.Cancel;
                    }

                    // Escape is consumed even when cancellation is off, so it never reaches
                    // default dialog handling.
                    return true;
                }

                return base.ProcessDialogKey(keyData);
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // The close box cancels only when cancellation is allowed; a button always answers.
                if (e.CloseReason == CloseReason.UserClosing && !_isAnswered && !_allowCancellation)
                {
                    // The close box or Alt+F4 leaves the dialog open until a button answers.
                    e.Cancel = true;
                }

                base.OnFormClosing(e);
            }
        }
    }
}
