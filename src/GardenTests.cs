/*
 * Self-test harness for the garden: Run checks one scenario after another in a throwaway folder,
 * with a model whose clock is set by the test, and counts assertions through Check, which stops at
 * the first failure. The model, controller and file layers are checked against growth stages,
 * care, harvest, redemption, persistence, migration, file identity, click gestures and local IPC.
 * NativeProbe instead places a real item on the user's desktop, follows it through four growth
 * stages in the Shell view and compares the icon hashes. Both methods delete only folders that
 * pass a prefix-and-location check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PowerDesktop
{
    static class GardenTests
    {
        /// <summary>
        /// Shared across calls, so Run resets it to zero before counting its own assertions for the
        /// summary.
        /// </summary>
        static int checks;
        /// <summary>
        /// Counts the check before testing it, so a failure message still follows a counted check;
        /// the exception ends the run at the first failed condition.
        /// </summary>
        static void Check(bool condition, string name)
        {
            checks++;
            if (!condition)
                throw new Exception("FAIL: " + name);
        }
        /// <summary>
        /// Scenarios share one model, controller and clock variable in sequence, so later checks
        /// depend on the state the earlier ones leave behind.
        /// </summary>
        internal static string Run()
        {
            checks=0;
            // Unique folder beside GardenProgram.Root; the "tests-" prefix is what the finally
            // block requires before it deletes anything.
            var root= Path.Combine(
                Path.GetDirectoryName(
                    GardenProgram.Root),
                "tests-"
                + Guid.NewGuid().ToString(
                    "N"));
            var state=
                Path.Combine(root,"state");
            var desktop= Path.Combine(
                root,"desktop");
            Directory.CreateDirectory(
                desktop);
            try
            {
            var assembly=
                typeof(GardenProgram)
                    .Assembly;
            // Applies only when the entry point is GardenProgram: that build must not contain any
            // types named Messenger*, Update*, Settings or Program.
            if (assembly.EntryPoint
                .DeclaringType
                .Name=="GardenProgram")
                Check(!assembly
                    .GetTypes()
                    .Any(t=>
                        t.Name
                            .StartsWith(
                                "Messenger")
                        || t.Name
                            .StartsWith(
                                "Update")
                        || t.Name==
                          "Settings"
                        || t.Name==
                          "Program"),
                    "production entry and "
                    + "private state "
                    + "excluded from "
                    + "isolated test build");
            Check(!assembly.GetTypes()
                .Any(t=>t.Name==
                    "GardenDragMonitor"),
                "destructive drag detector "
                + "removed");
            Check(
                assembly.GetTypes()
                    .Any(t=>t.Name==
                        "IGardenAuthority"),
                "server authority boundary "
                + "included");
            // The model reads time only through Now, so advancing the local variable now makes
            // growth checks deterministic.
            var model=
                new GardenModel(state);
            var now=1800000000000L;
            model.Now=()=>now;
            var files=new GardenFiles(
                state,desktop,null,
                "--plant");
            var controller=
                new GardenController(
                    model,files);
            // The 60-second crop that the stage, care and harvest checks below follow.
            var item=controller.Plant(
                desktop,60);
            Check(files.Owned(item)
                && files.LaunchesPanel(item),
                "created shortcut launches "
                + "isolated plant panel");
            Check(
                model.Find(item.Id)
                    .Projected,
                "projection acknowledged");
            Check(model.Stage(item)
                =="seed",
                "seed stage");
            // Harvesting before ripeness must return false and leave the item planted with an
            // empty inventory.
            Check(!model.Harvest(
                    item.Id)
                && model.Find(item.Id)
                    .Status=="planted"
                && model.Inventory().Count==0,
                "premature harvest leaves "
                + "plant intact");
            // Watering must add exactly 25 to moisture; the next watering must leave Revision
            // unchanged, which shows that no state was written.
            var before=model.Condition(
                model.Find(item.Id))
                    .Moisture;
            model.Care(item.Id,"water");
            Check(model.Condition(
                    model.Find(item.Id))
                        .Moisture
                    == before+25,
                "watering changes moisture");
            var revision=
                model.State.Revision;
            model.Care(item.Id,"water");
            Check(model.State.Revision
                ==revision,
                "repeated care cooldown");
            // One fertilizing must bring nutrients to 75 and add 6000 ms of growth bonus.
            model.Care(item.Id,
                "fertilize");
            Check(model
                .Condition(
                    model.Find(item.Id))
                    .Nutrients==75
                && model.Find(item.Id)
                    .GrowthBonusMs==6000,
                "fertilizer changes "
                + "nutrients and growth");
            model.Care(item.Id,
                "pesticide");
            Check(model
                .Condition(
                    model.Find(item.Id))
                    .Pests==0,
                "pest treatment changes "
                + "pests");
            // The watering blocked by cooldown must not add a history entry.
            Check(model.Find(item.Id)
                .History.Count==4,
                "care history persisted "
                + "once per action");
            // The clock advances 15 s, then 34 s, then 60 s in total after planting; the checks
            // expect sprout, flower and ripe in turn.
            now+=15000;
            Check(model.Stage(model
                    .Find(item.Id))
                =="sprout",
                "sprout stage");
            now+=19000;
            Check(model.Stage(model
                    .Find(item.Id))
                =="flower",
                "flower stage");
            now+=26000;
            Check(model.Stage(model
                    .Find(item.Id))
                =="ripe",
                "ripe stage");
            // The copy has the right Id and Proof but a different path, and Owned must reject it.
            var copy=Path.Combine(
                desktop,"copy.lnk");
            File.Copy(item.DesktopPath,
                copy);
            var forged=new GardenItem
            {
                Id=item.Id,
                Proof=item.Proof,
                DesktopPath=copy
            };
            Check(!files.Owned(forged),
                "copy and renamed path "
                + "rejected");
            // The harvest must move the item to "fruit" status with one inventory entry, delete
            // only the owned shortcut and keep the copy.
            controller.Harvest(item.Id);
            Check(model.Inventory().Count==1
                && model.Find(item.Id)
                    .Status=="fruit",
                "harvest goes into "
                + "inventory");
            Check(!File.Exists(
                    item.DesktopPath)
                && File.Exists(copy),
                "harvest removes only "
                + "owned projection");
            // A second harvest of the same id must still leave exactly one inventory entry.
            controller.Harvest(item.Id);
            Check(model.Inventory().Count==1,
                "duplicate harvest cannot "
                + "mint fruit");
            revision=model.State.Revision;
            model.Care(item.Id,"water");
            Check(model.State.Revision
                ==revision,
                "harvested plant cannot be "
                + "watered");
            // A new model on the same folder must read the fruit and a last history action of
            // "harvest" back from disk.
            var restarted=
                new GardenModel(state);
            Check(restarted.Inventory()
                    .Count==1
                && restarted.Find(item.Id)
                    .History.Last().Action
                    =="harvest",
                "inventory and records "
                + "survive restart");
            // Feeding the only fruit empties the inventory and credits 5, so the wallet reaches 5;
            // redeeming the same id again must fail without any credit.
            controller.FeedOne();
            Check(model.Inventory().Count==0
                && model.State.Wallet==5,
                "backpack feed removes one "
                + "fruit and awards money");
            Check(!model.Feed(item.Id)
                && model.State.Wallet==5,
                "duplicate redemption "
                + "blocked");
            Check(new GardenModel(state)
                .State.Wallet==5,
                "wallet survives restart");
            // Moving the shortcut away and syncing must neither harvest nor recreate it; moving it
            // back must make Owned accept it again.
            var seed=controller.Plant(
                desktop,8);
            var moved=Path.Combine(
                root,"moved.lnk");
            File.Move(seed.DesktopPath,
                moved);
            controller.Sync();
            Check(File.Exists(moved)
                && !File.Exists(
                    seed.DesktopPath)
                && model.Find(seed.Id)
                    .Status=="planted",
                "moving file does not "
                + "harvest or destroy");
            File.Move(moved,
                seed.DesktopPath);
            controller.Sync();
            Check(files.Owned(seed),
                "returned original "
                + "projection resumes");
            // Press and release at one point count as a click. Any Move past the threshold makes
            // it a drag, even when the pointer comes back to the origin. A release without a press
            // is ignored.
            var gesture=
                new GardenClickGesture();
            gesture.Press(
                new Point(100,100));
            Check(gesture.Release(
                    new Point(100,100)),
                "stationary click opens "
                + "panel");
            gesture.Press(
                new Point(100,100));
            gesture.Move(
                new Point(160,100));
            Check(!gesture.Release(
                    new Point(160,100)),
                "drag does not open "
                + "panel");
            gesture.Press(
                new Point(100,100));
            gesture.Move(
                new Point(160,100));
            gesture.Move(
                new Point(100,100));
            Check(!gesture.Release(
                    new Point(100,100)),
                "drag returning to origin "
                + "is still a drag");
            Check(!gesture.Release(
                    new Point(100,100)),
                "stray release ignored");
            // The file's contents are overwritten while its path stays the same; Sync to "fruit"
            // must not delete the now-foreign file.
            var replaced=controller
                .Plant(desktop,8);
            File.WriteAllText(
                replaced.DesktopPath,
                "unrelated replacement");
            files.Sync(replaced,
                "fruit",null);
            Check(File.ReadAllText(
                    replaced.DesktopPath)
                == "unrelated replacement",
                "replacement not deleted");
            // A projection already acknowledged and then deleted by the user must not be created
            // again by Sync.
            var deleted=controller
                .Plant(desktop,8);
            File.Delete(
                deleted.DesktopPath);
            controller.Sync();
            Check(!File.Exists(
                    deleted.DesktopPath),
                "acknowledged deleted files "
                + "not respawned");
            // Simulates a crash: the file is created but the model never records the
            // acknowledgement. A fresh model and controller must then accept it in Sync.
            var recovery=model.Plant(
                "self",desktop,8);
            files.Create(recovery,"seed");
            var reopened=
                new GardenModel(state);
            var recovered=
                new GardenController(
                    reopened,files);
            recovered.Sync();
            Check(reopened
                    .Find(recovery.Id)
                    .Projected
                && files.Owned(recovery),
                "crash before projection "
                + "acknowledgement recovers");
            // The reopened model gets the shared clock, so the +8000 below ripens this 8-second
            // crop.
            reopened.Now=()=>now;
            var failureItem=
                reopened.Plant("self",
                    desktop,8);
            now+=8000;
            // A directory at the temp-file path makes the ledger write fail; either exception type
            // counts as the expected failure.
            var blocker=Path.Combine(state,
                "garden.json.tmp");
            Directory.CreateDirectory(
                blocker);
            var harvestFailed=false;
            try
            {
                reopened.Harvest(
                    failureItem.Id);
            }
            catch(IOException)
            {
                harvestFailed=true;
            }
            catch(UnauthorizedAccessException)
            {
                harvestFailed=true;
            }
            // The failed commit must leave the item planted in memory with no inventory, and a
            // model reloaded from disk must show the same.
            Check(harvestFailed
                && reopened.Find(
                        failureItem.Id)
                    .Status=="planted"
                && reopened.Inventory()
                    .Count==0,
                "failed harvest commit "
                + "creates no inventory");
            Directory.Delete(blocker);
            Check(new GardenModel(state)
                    .Find(failureItem.Id)
                    .Status=="planted",
                "failed harvest absent after "
                + "restart");
            // With the blocker removed, the same harvest must succeed, so the failure left nothing
            // half-applied.
            Check(reopened.Harvest(
                    failureItem.Id),
                "mature harvest succeeds "
                + "after write restored");
            // The blocker returns for redemption: the wallet must stay at 5 and the fruit must
            // stay in the inventory.
            Directory.CreateDirectory(
                blocker);
            var redeemFailed=false;
            try
            {
                reopened.Feed(
                    failureItem.Id);
            }
            catch(IOException)
            {
                redeemFailed=true;
            }
            catch(UnauthorizedAccessException)
            {
                redeemFailed=true;
            }
            Check(redeemFailed
                && reopened.State.Wallet
                    ==5
                && reopened.Inventory()
                    .Count==1,
                "failed redemption preserves "
                + "fruit and wallet");
            Directory.Delete(blocker);
            // A crop owned by someone else: stealing before maturity fails; after 8 s one steal
            // succeeds, and both a later friend harvest and a second steal fail.
            var friend=reopened.Plant(
                "test-friend",
                desktop,8);
            Check(!reopened.Steal(
                    friend.Id),
                "immature friend crop "
                + "rejected");
            now+=8000;
            Check(reopened.Steal(
                    friend.Id)
                && !reopened
                    .FriendHarvest(
                        friend.Id)
                && !reopened.Steal(
                    friend.Id),
                "friend competition "
                + "awards only once");
            // Planted, then read back by a new model 8 s later, so growth has to come from stored
            // timestamps. Moving the clock back 16 s puts now 8 s before planting, and the crop
            // must then report "seed".
            var offline=reopened.Plant(
                "self",desktop,8);
            now+=8000;
            var later=new GardenModel(
                state);
            later.Now=()=>now;
            Check(later.Stage(
                    later.Find(
                        offline.Id))
                =="ripe",
                "offline growth");
            now-=16000;
            Check(later.Stage(
                    later.Find(
                        offline.Id))
                =="seed",
                "clock rollback cannot "
                + "mature crop");
            // A hand-written ledger of schema 1 in its own folder, reusing the first item's id and
            // proof; loading it must raise Schema to 2 and keep the wallet of 17 and the planted
            // status.
            var migration=Path.Combine(
                root,"migration");
            Directory.CreateDirectory(
                migration);
            var oldJson="{" +
                "\"Schema\":1,"
                + "\"Wallet\":17,"
                + "\"Revision\":2,"
                + "\"Items\":[{"
                + "\"Id\":\""+item.Id
                    +"\"," +
                "\"Proof\":\""+item.Proof
                    +"\"," +
                "\"Owner\":\"self\"," +
                "\"Status\":\"planted\"," +
                "\"PlantedUtcMs\":"
                    +"1800000000000,"
                + "\"GrowthSeconds\":60,"
                + "\"Value\":5}]," +
                "\"Transactions\":[]}";
            File.WriteAllText(
                Path.Combine(migration,
                    "garden.json"),
                oldJson);
            var migrated=new GardenModel(
                migration);
            Check(migrated.State.Schema==2
                && migrated.State.Wallet
                    ==17
                && migrated.Find(item.Id)
                    .Status=="planted",
                "schema one preserved during "
                + "migration");
            // Fields missing from the schema 1 JSON must get defaults: moisture 65 and a non-null
            // history.
            Check(migrated.Find(item.Id)
                    .Moisture==65
                && migrated.Find(item.Id)
                    .History!=null,
                "old care fields get "
                + "defaults");
            // An item with random id and proof that points at an ordinary file; Sync must leave
            // that file's contents unchanged.
            var victim=Path.Combine(
                desktop,"protected.txt");
            File.WriteAllText(victim,"keep");
            var fake=new GardenItem
            {
                Id=Guid.NewGuid()
                    .ToString("N"),
                Proof=Guid.NewGuid()
                    .ToString("N"),
                DesktopPath=victim
            };
            files.Sync(fake,"fruit",null);
            Check(File.ReadAllText(victim)
                =="keep",
                "arbitrary file untouched");
            // The pipe name is unique per run, so the test cannot reach a running instance. The
            // handler records the received pair and sets the event, and Check waits up to 3000 ms
            // for it.
            using (var signal=
                new ManualResetEvent(false))
            {
                string received=null;
                Action<string,string>
                    handler=(id,proof)=>
                    {
                        received=id+":"
                            +proof;
                        signal.Set();
                    };
                var name="PowerGardenPrototypeTest-"
                    +Guid.NewGuid()
                        .ToString("N");
                using(var ipc=
                    new GardenIpc(handler,
                        name))
                {
                    GardenIpc.Send(item.Id,
                        item.Proof,name);
                    Check(signal.WaitOne(
                            3000)
                        && received
                            ==item.Id+":"
                            +item.Proof,
                        "local launch "
                        + "forwards plant "
                        + "identity");
                }
            }
            // Overwrites the ledger with invalid data; the constructor must throw, and any
            // exception type is accepted.
            File.WriteAllText(Path.Combine(
                    state,"garden.json"),
                "broken");
            var failed=false;
            try
            {
                new GardenModel(state);
            }
            catch { failed=true; }
            Check(failed,
                "corrupt ledger fails "
                + "closed");
            // The summary reports the number of counted assertions; reaching it means every Check
            // passed.
            return "PASS: "+checks
                +" assertions. Care, "
                + "cooldown, history, "
                + "explicit harvest, "
                + "warehouse, "
                + "redemption, "
                + "restart/migration, "
                + "failed commits, "
                + "click/drag separation, "
                + "shortcut launching, "
                + "local IPC and file "
                + "identity protection.\n"
                + "No live account or "
                + "production service "
                +  "used.";
            }
            finally
            {
                // Throws instead of deleting when root is not strictly under the parent of
                // GardenProgram.Root or its name lacks "tests-", so a wrong path never reaches the
                // recursive delete.
                if (!Path.GetFullPath(root)
                        .StartsWith(
                            Path.GetFullPath(
                                Path.GetDirectoryName(
                                    GardenProgram.Root))
                            + Path.DirectorySeparatorChar,
                            StringComparison
                                .OrdinalIgnoreCase)
                    || !Path.GetFileName(root)
                        .StartsWith("tests-"))
                    throw new IOException(
                        "Unsafe cleanup");
                Directory.Delete(root,true);
            }
        }
        /// <summary>
        /// Uses the real desktop folder and Shell view, so a leftover file would be visible to the
        /// user. The finally block destroys the item whenever Owned still accepts it.
        /// </summary>
        internal static string NativeProbe()
        {
            var root=Path.Combine(
                Path.GetDirectoryName(
                    GardenProgram.Root),
                "native-"
                + Guid.NewGuid().ToString(
                    "N"));
            var desktop=
                Environment.GetFolderPath(
                    Environment.SpecialFolder
                        .DesktopDirectory);
            var model=new GardenModel(root);
            var files=new GardenFiles(root,
                desktop,null,"--plant");
            GardenItem item=null;
            var report=new StringBuilder();
            try
            {
                // Every step below runs inside this using block, so the Shell connection stays
                // open until the four stages are checked.
                using(var shell=
                    new DesktopShell())
                {
                    report.AppendLine(
                        "Connected to "
                        + "actual desktop "
                        + "IFolderView, view="
                        + shell.ViewWindow);
                item=model.Plant("self",
                    desktop,60);
                files.Create(item,"seed");
                var hashes=
                    new HashSet<string>();
                // Each stage is synced through the Shell and then polled up to 30 times at 100 ms,
                // about 3 s, until the view lists the item's path.
                foreach (var stage in new[]
                    {"seed","sprout",
                     "flower","ripe"})
                {
                    files.Sync(item,stage,
                        shell);
                    DesktopEntry found=null;
                    for(var i=0;i<30
                        && found==null;i++)
                    {
                        System.Threading
                            .Thread.Sleep(
                                100);
                        var entries=
                            shell.Entries(2);
                        found=entries
                            .FirstOrDefault(
                            e=>string.Equals(
                                e.Path,
                                item.DesktopPath,
                                StringComparison
                                    .OrdinalIgnoreCase));
                    }
                    // The exception message carries the stage and the file's attributes for
                    // diagnosis.
                    if(found==null)
                        throw new Exception(
                            "Owned file missing "
                            +"in desktop Shell "
                            +"view at "+stage
                            +"; attributes="
                            +File.GetAttributes(
                                item.DesktopPath));
                    // Adding the hash to a set means the count of 4 checked below requires four
                    // different icons; two equal stages would give 3.
                    var hash=
                        ShellIconHash(
                            item.DesktopPath);
                    hashes.Add(hash);
                    report.AppendLine(
                        "PASS: "+stage
                        +" position="
                        +shell
                            .ScreenPosition(
                                found)
                        + " icon SHA256="
                        +hash.Substring(
                            0,16));
                }
                if(hashes.Count!=4
                   || !files.LaunchesPanel(
                       item))
                    throw new Exception(
                        "Shell stages or "
                        +"panel launcher "
                        +"failed");
                report.AppendLine(
                    "PASS: four distinct "
                    +"stage images and "
                    +"isolated --plant "
                    +"shortcut target.");
                }
                return report.ToString();
            }
            finally
            {
                // Removes the desktop item first, then deletes the state folder only after the
                // same location and "native-" prefix check; if that check fails, the folder is
                // simply left in place.
                if(item!=null
                    && files.Owned(item))
                    files.Sync(item,"destroyed",
                        null);
                if(Path.GetFullPath(root)
                    .StartsWith(
                        Path.GetFullPath(
                            Path.GetDirectoryName(
                                GardenProgram.Root))
                        +Path.DirectorySeparatorChar,
                        StringComparison
                            .OrdinalIgnoreCase)
                    && Path.GetFileName(root)
                    .StartsWith("native-"))
                    Directory.Delete(root,true);
            }
        }
        /// <summary>
        /// The ShellInfo buffer is filled through an out parameter; its size goes in as the
        /// marshaled struct size.
        /// </summary>
        [DllImport("shell32.dll",
            CharSet=CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(
            string path,uint attrs,
            out ShellInfo info,uint size,
            uint flags);
        /// <summary>
        /// Sequential Unicode layout with fixed 260- and 80-character strings, so the marshaled
        /// size matches what the native call writes.
        /// </summary>
        [StructLayout(
            LayoutKind.Sequential,
            CharSet=CharSet.Unicode)]
        struct ShellInfo
        {
            internal IntPtr Icon;
            internal int Index;
            internal uint Attributes;
            [MarshalAs(
                UnmanagedType
                    .ByValTStr,
                SizeConst=260)]
            internal string DisplayName;
            [MarshalAs(
                UnmanagedType
                    .ByValTStr,
                SizeConst=80)]
            internal string TypeName;
        }
        /// <summary>
        /// Turns the icon the Shell shows for a path into a comparable fingerprint: the handle
        /// becomes a bitmap, the bitmap is PNG-encoded and its SHA-256 is returned as uppercase hex
        /// without dashes.
        /// </summary>
        static string ShellIconHash(
            string path)
        {
            ShellInfo info;
            var result=SHGetFileInfo(
                path,0,out info,
                (uint)Marshal
                    .SizeOf(typeof(ShellInfo)),0x100);
            // A zero result or icon handle throws at once, so the finally below never releases a
            // null handle.
            if(result==IntPtr.Zero
                || info.Icon==IntPtr.Zero)
                throw new Exception(
                    "Shell icon query "
                    +"failed");
            try
            {
                using(var icon=
                    Icon.FromHandle(
                        info.Icon))
                using(var bitmap=
                    icon.ToBitmap())
                using(var stream=
                    new MemoryStream())
                using(var sha=
                    SHA256.Create())
                {
                    // Hashing the PNG bytes compares pixel content instead of handle values, which
                    // vary between calls.
                    bitmap.Save(stream,
                        System.Drawing
                            .Imaging
                            .ImageFormat
                            .Png);
                    return BitConverter
                        .ToString(
                            sha.ComputeHash(
                                stream
                                    .ToArray()))
                        .Replace("-","");
                }
            }
            finally
            {
                // Releases the icon handle from SHGetFileInfo once the bitmap is done, even when
                // encoding fails.
                Native.DestroyIcon(
                    info.Icon);
            }
        }
    }
}
