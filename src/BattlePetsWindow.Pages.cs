using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed partial class BattlePetsWindow : PowerWindow
    {
        /// <summary>
        /// Raised after the state was replaced by a poll or an action; open dialogs that show the
        /// state (the skill books) redraw from it.
        /// </summary>
        private event EventHandler changed;

        /// <summary>
        /// Rebuilds the page in content from state: the house tabs (孵化, 宠物), or in the battle
        /// window the favourites, the adventure or the lobby. A playback on screen is left alone;
        /// leaving it goes through ClosePlayback first. The reading position is kept.
        /// </summary>
        private void Render()
        {
            if (playback != null || state == null || catalog == null || IsDisposed) return;
            Point scroll = content.AutoScrollPosition;
            foreach (BattleButton item in navigation.Controls.OfType<BattleButton>())
                item.Selected = combat ? (item.Text == "本地收藏" ? favoritesPage : item.Text == "对战" && !favoritesPage) :
                    item.Text == "宠物" ? tab == "pets" : item.Text == "孵化" && tab != "pets";
            content.SuspendLayout();
            try
            {
                if (!combat && tab == "pets") RenderPets();
                else if (!combat) { Clear(); RenderHatch(); }
                else if (favoritesPage) { Clear(); FavoriteList(); }
                else if (adventurePage) { Clear(); AdventureRender(); }
                else { Clear(); Lobby(); }
            }
            finally { content.ResumeLayout(true); }
            content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
        }

        /// <summary>
        /// Disposes everything in content (the page and any playback).
        /// </summary>
        private void Clear()
        {
            foreach (Control item in content.Controls.Cast<Control>().ToArray()) item.Dispose();
            petShellKey = null;
        }

        /// <summary>
        /// Portrait and egg draws still to come on the page: the whole first page until the state
        /// and catalog have arrived and been drawn; none after, since BattleImages decodes
        /// synchronously while a page is built.
        /// </summary>
        internal int VisiblePortraitOutstandingDrawsForTests { get { return state == null || catalog == null || content.Controls.Count == 0 ? 1 : 0; } }

        private int CardWidth { get { return Math.Max(320, content.ClientSize.Width - 26); } }

        /// <summary>
        /// Adds a titled card to content: a top-down panel as wide as the page, growing with what
        /// is put in it. An empty title gives a card without a heading.
        /// </summary>
        private FlowLayoutPanel Card(string title)
        {
            int width = CardWidth;
            FlowLayoutPanel card = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0), Width = width,
                Padding = new Padding(14, 10, 14, 12), Margin = new Padding(0, 0, 0, 12), BackColor = PowerTheme.Surface
            };
            card.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = PowerTheme.Round(new RectangleF(.5F, .5F, card.Width - 1.5F, card.Height - 1.5F), 12))
                using (Pen pen = new Pen(PowerTheme.Line)) e.Graphics.DrawPath(pen, path);
            };
            if (title != "") card.Controls.Add(new Label
            {
                Text = title, AutoSize = false, Width = width - 30, Height = 30, UseMnemonic = false,
                Font = new Font(Font.FontFamily, 11, FontStyle.Bold), ForeColor = PowerTheme.Accent, Margin = new Padding(0, 0, 0, 4)
            });
            content.Controls.Add(card);
            return card;
        }

        /// <summary>
        /// Adds a left-to-right row to parent (a card or the page) that wraps at its width.
        /// </summary>
        private FlowLayoutPanel Row(Control parent)
        {
            int width = parent == content ? CardWidth : Math.Max(60, parent.Width - parent.Padding.Horizontal - 2);
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MaximumSize = new Size(width, 0), Margin = new Padding(0, 2, 0, 2)
            };
            parent.Controls.Add(row);
            return row;
        }

        /// <summary>
        /// A text line as wide as a card's inside; the caller adds it.
        /// </summary>
        private Label Label(string text, int height)
        {
            return new Label { Text = text, AutoSize = false, Width = CardWidth - 30, Height = height, UseMnemonic = false, ForeColor = PowerTheme.Ink, Margin = new Padding(0, 2, 0, 2) };
        }

        /// <summary>
        /// Adds a button sized to its text to parent.
        /// </summary>
        private BattleButton Button(Control parent, string text, Action click, bool enabled)
        {
            BattleButton button = new BattleButton { Text = text, Enabled = enabled, Margin = new Padding(3) };
            button.Size = new Size(Math.Max(96, TextRenderer.MeasureText(text, button.Font).Width + 30), 34);
            button.Click += (sender, e) => click();
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Adds a navigation button at x = left.
        /// </summary>
        private void AddButton(Panel nav, string text, Action click, int left)
        {
            BattleButton button = new BattleButton { Text = text, Bounds = new Rectangle(left, 0, 104, 34) };
            button.Click += (sender, e) => click();
            nav.Controls.Add(button);
        }

        /// <summary>
        /// A request body: a fresh requestId plus the given key/value pairs.
        /// </summary>
        private Dictionary<string, object> With(params object[] pairs)
        {
            Dictionary<string, object> body = BattlePetArt.Body();
            for (int index = 0; index + 1 < pairs.Length; index += 2) body[(string)pairs[index]] = pairs[index + 1];
            return body;
        }

        /// <summary>
        /// What a page shows of the state, to tell a real change from an idle poll: the state
        /// without the server clock and the last action's outcome, plus which eggs are ready.
        /// </summary>
        private static string StateKey(BattleState value)
        {
            JavaScriptSerializer json = MessengerStore.Json();
            Dictionary<string, object> data = (Dictionary<string, object>)json.DeserializeObject(json.Serialize(value));
            data.Remove("serverNow");
            data.Remove("outcome");
            data["ready"] = string.Join(",", value.eggs.Select(e => e.readyAt > 0 && value.serverNow >= e.readyAt));
            return json.Serialize(Canonical(data));
        }

        /// <summary>
        /// A parsed JSON value with every object's keys in ordinal order, so two equal values
        /// serialize to the same text.
        /// </summary>
        internal static object Canonical(object value)
        {
            IDictionary<string, object> map = value as IDictionary<string, object>;
            if (map != null)
            {
                SortedDictionary<string, object> ordered = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> pair in map) ordered[pair.Key] = Canonical(pair.Value);
                return ordered;
            }
            System.Collections.IEnumerable list = value as System.Collections.IEnumerable;
            return list != null && !(value is string) ? list.Cast<object>().Select(Canonical).ToArray() : value;
        }

        /// <summary>
        /// Adds the species' portrait to parent.
        /// </summary>
        private void Picture(Control parent, string species)
        {
            PictureBox picture = new PictureBox { Image = BattleImages.Portrait(species), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(96, 72), Margin = new Padding(0, 2, 0, 4) };
            picture.Disposed += (sender, e) => { if (picture.Image != null) picture.Image.Dispose(); };
            parent.Controls.Add(picture);
        }

        /// <summary>
        /// The adventure's one button for going on: a ready floor is fought (automatic is the
        /// countdown's own start); without an active run, start begins a new one, otherwise the
        /// last battle of the finished run is replayed.
        /// </summary>
        private async Task Challenge(bool start, bool automatic)
        {
            AdventureRun run = state.adventure == null ? null : state.adventure.run;
            if (run != null && run.phase == "ready" && run.status == "active") { await AdventureFight(); return; }
            if (automatic) return;
            if (start && (run == null || run.phase == "ended"))
            {
                StopAdventureCountdown();
                await Send("adventure-start", With());
                return;
            }
            if (run != null && !string.IsNullOrEmpty(run.battleId)) await OpenAdventureResult(run.battleId, false);
        }
    }
}
