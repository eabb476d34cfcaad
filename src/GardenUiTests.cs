/*
 * Runs a UI test of the garden windows against a throwaway state folder, with a model holding
 * three seeds and a clock that only moves when the test moves it. It drives the plant window,
 * backpack and overview through real button clicks. After each step it checks control or model
 * state through Check, which throws on the first failure, and saves PNG snapshots into a ui-qa
 * folder beside the root. The real root is restored in finally, and the temporary folder is
 * deleted only if it sits under the workspace and carries the ui-tests- prefix.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop {
static class GardenUiTests {
    static void Check(bool value, string label) { if (!value) throw new Exception("UI FAIL: " + label); }
    /// <summary>
    /// Searches child controls at every depth; Single throws when a name matches zero or several
    /// controls, so a missing or duplicated name also fails the test.
    /// </summary>
    static Button Button(Form form, string name) { return (Button)form.Controls.Find(name, true).Single(); }
    /// <summary>
    /// Draws the whole form at its current size, so each snapshot shows the layout at that moment;
    /// an existing file at the path is overwritten.
    /// </summary>
    static void Render(Form form, string path) {
        using (var image = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size)); image.Save(path, ImageFormat.Png); }
    }
    internal static void Run() {
        // The real root is kept so finally can put it back even when a check throws.
        string real = GardenProgram.Root, ws = Path.GetDirectoryName(real);
        string work = Path.Combine(ws, "ui-tests-" + Guid.NewGuid().ToString("N")), state = Path.Combine(work, "state"), workspace = Path.Combine(work, "desktop"), qa = Path.Combine(ws, "ui-qa");
        Directory.CreateDirectory(workspace); Directory.CreateDirectory(qa); GardenProgram.Root = state;
        try {
            // The clock lambda reads the local now, so later changes to now move model time
            // without any waiting.
            var model = new GardenModel(state); model.State.Seeds = 3; long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); model.Now = () => now;
            var actions = new GardenController(model, new GardenFiles(state, workspace, null, "--plant"));
            // At this point the plant is immature; the test moves the clock forward by 65000 ms
            // before it expects a harvest to be possible.
            var item = actions.Plant(workspace, 60);
            using (var plant = new GardenPlantWindow(actions, item.Id, null, null)) {
                plant.Show(); Application.DoEvents();
                Check(plant.BackColor == PowerTheme.Paper && Button(plant, "water") is PowerButton, "shared main-program theme");
                Check(!Button(plant, "harvest").Enabled, "immature harvest disabled");
                Render(plant, Path.Combine(qa, "plant-seed.png"));
                Button(plant, "water").PerformClick(); Button(plant, "fertilize").PerformClick(); Button(plant, "pesticide").PerformClick();
                // Three clicks must give four history entries, so one entry already exists before
                // the care buttons are pressed.
                Check(model.Find(item.Id).History.Count == 4, "real button events update care history");
                // A clock change raises no event, so RefreshState has to be called before the
                // harvest button can reflect maturity.
                now += 65000; plant.RefreshState(); Check(Button(plant, "harvest").Enabled, "mature harvest enabled");
                Render(plant, Path.Combine(qa, "plant-ripe.png"));
                // The records button toggles the window height by exactly 80 pixels, and a second
                // click must restore the compact height.
                int compact = plant.Height; Button(plant, "records").PerformClick(); Check(plant.Height == compact + 80, "history expands on demand");
                Render(plant, Path.Combine(qa, "plant-records.png")); Button(plant, "records").PerformClick(); Check(plant.Height == compact, "history collapses to compact layout");
                Button(plant, "harvest").PerformClick(); Check(model.Inventory().Count == 1 && !Button(plant, "harvest").Enabled, "harvest button deposits one item and disables");
                Render(plant, Path.Combine(qa, "plant-harvested.png"));
            }
            using (var backpack = new GardenBackpack(actions, null, null))
            using (var garden = new GardenOverview(actions, null, null, null)) {
                backpack.Show(); backpack.RefreshState(); Application.DoEvents();
                Render(backpack, Path.Combine(qa, "backpack-full.png"));
                Button(backpack, "feed").PerformClick();
                // Feeding consumes the only item, adds to the wallet, and leaves nothing to feed,
                // so the button must disable.
                Check(model.Inventory().Count == 0 && model.State.Wallet == 5 && !Button(backpack, "feed").Enabled, "backpack button consumes one item");
                Render(backpack, Path.Combine(qa, "backpack-empty.png"));
                // The overview is only rendered; no state is checked for it.
                garden.Show(); garden.RefreshState(); Application.DoEvents(); Render(garden, Path.Combine(qa, "garden.png"));
            }
            // Written only when every check above has passed, because any failed check throws
            // before this point.
            File.WriteAllText(Path.Combine(ws, "ui-tests.txt"), "PASS: compact themed care/harvest/backpack controls, expandable history, seed item display, immature/mature/consumed states, actual button handlers, single-item deposit and feed. Seven rendered preview images in playground/ui-qa. Fixture-only model; actual authority wire is tested separately.");
        }
        finally { GardenProgram.Root = real; if (Path.GetFullPath(work).StartsWith(Path.GetFullPath(ws) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(work).StartsWith("ui-tests-")) Directory.Delete(work, true); }
    }
}
}
