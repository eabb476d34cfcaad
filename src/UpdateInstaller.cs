/*
 * Installs a signed update into a pet's install directory through a separate helper process, and
 * undoes it when the new build does not prove healthy. Check downloads the package into a job
 * folder under WorkRoot, writes plan.json and an Updater.exe copy, and starts RunHelper. RunHelper
 * verifies and stages the files, waits for the old pet to exit, backs up and replaces files
 * through Apply, then launches the candidate and waits for its WriteHealth marker before Commit or
 * Rollback. A per-root pending.json marks an unfinished install, so RecoverBeforeLaunch can hand
 * it to the helper for rollback at the next start. A per-root mutex and a per-job helper.lock file
 * keep helpers apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace PowerDesktop
{
internal static class UpdateInstaller
{
    /// <summary>
    /// Owned seeds its set with these names, so every owned.json written from Apply's snapshot also
    /// lists them.
    /// </summary>
    static readonly string[] Baseline=new string[]{"PowerDesktop.exe","PowerDesktop.exe.config","使用说明.txt","assets/power-emoji-happy.png","assets/power-emoji-smug.png","assets/power-emoji-sad.png","assets/power-emoji-cry.png","assets/power-emoji-angry.png","assets/power-emoji-surprised.png","assets/power-emoji-love.png","assets/power-emoji-sleep.png","assets/power-emoji-confused.png","assets/power-emoji-ok.png","assets/power-emoji-cheer.png","assets/power-emoji-heart.png","assets/boss-mail-hand.png","assets/messenger-envelope.png","assets/blood-hammer-atlas.png","assets/blood-hammer-v2.png","assets/drag-calm-strip.png","assets/drag-struggle-strip.png","assets/hammer-spin.png","assets/peek-left-strip.png","assets/peek-right-strip.png","assets/perch-strip.png","assets/power-atlas.png","assets/power.ico","assets/sleep-prone-strip.png","assets/sleep-strip.png","assets/stretch-strip.png","assets/walk-right-strip.png"};
    /// <summary>
    /// Parent of the jobs and installations folders; every job must sit directly in its jobs
    /// subfolder, as ValidateJob enforces.
    /// </summary>
    internal static string WorkRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PowerDesktop","updates");}}
    /// <summary>
    /// Takes the full path, trims trailing separators, lowercases it, hashes it with SHA-256 and
    /// writes 64 lowercase hex digits, so "C:\Pet\" and "c:\pet" give the same key. The key names
    /// the installations folder and the helper's mutex.
    /// </summary>
    internal static string RootKey(string root){using(var io=SHA256.Create()) return BitConverter.ToString(io.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\','/').ToLowerInvariant()))).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Holds pending.json and owned.json for one install root; each root gets its own folder
    /// because the key differs.
    /// </summary>
    internal static string InstallState(string root,string work=null){return Path.Combine(work??WorkRoot,"installations",RootKey(root));}
    /// <summary>
    /// Creates the parent folder first, then writes the JSON through MessengerStore.AtomicWrite.
    /// </summary>
    internal static void Save(string path,object value){Directory.CreateDirectory(Path.GetDirectoryName(path));MessengerStore.AtomicWrite(path,Encoding.UTF8.GetBytes(MessengerStore.Json().Serialize(value)));}
    internal static T Read<T>(string path){return MessengerStore.Json().Deserialize<T>(File.ReadAllText(path,Encoding.UTF8));}
    /// <summary>
    /// Accepts only a folder whose parent is exactly work\jobs, compared case-insensitively, and
    /// whose name is 32 lowercase hex digits, the shape of the Guid.ToString("N") names Check
    /// creates. A name with an uppercase letter, or a folder nested one level deeper, throws. The
    /// Within call adds UpdateSecurity's containment check on the plan path. The returned full path
    /// is what callers compare against plan.job and pending.json.
    /// </summary>
    internal static string ValidateJob(string job,string work=null){var parent=Path.GetFullPath(Path.Combine(work??WorkRoot,"jobs")).TrimEnd('\\')+"\\";var full=Path.GetFullPath(job);if(!string.Equals(Path.GetDirectoryName(full),parent.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(Path.GetFileName(full),"^[a-f0-9]{32}$"))throw new InvalidDataException("更新暂存目录无效。");UpdateSecurity.Within(Path.Combine(work??WorkRoot,"jobs"),Path.GetFileName(full)+"/plan.json");return full;}
    /// <summary>
    /// Deletes old settled jobs for one root. The job named in pending.json is skipped, so an
    /// unfinished install keeps its backup. A job qualifies only when its plan and journal exist,
    /// the plan names this folder and root, and the journal is committed or rolled-back. Any error
    /// on a candidate just leaves it in place.
    /// </summary>
    internal static void Cleanup(string root,string work=null){var jobsRoot=Path.Combine(work??WorkRoot,"jobs");if(!Directory.Exists(jobsRoot)) return;var pending=Path.Combine(InstallState(root,work),"pending.json");string pendingJob=File.Exists(pending)?Read<UpdatePending>(pending).job:"";var grave=new List<Tuple<string,DateTime,string>>();
        foreach(var candidate in Directory.GetDirectories(jobsRoot)){try{var job=ValidateJob(candidate,work);if(string.Equals(job,pendingJob,StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(job,"plan.json"))||!File.Exists(Path.Combine(job,"journal.json")))continue;var plan=Read<UpdatePlan>(Path.Combine(job,"plan.json"));var j=ReadJournal(job,root);if(plan.job!=job||RootKey(plan.root)!=RootKey(root)||(j.state!="committed"&&j.state!="rolled-back"))continue;grave.Add(Tuple.Create(job,File.GetLastWriteTimeUtc(Path.Combine(job,"journal.json")),j.state));}catch(Exception){}}
        // Keeps the two newest committed jobs by journal write time, plus the newest rolled-back
        // one. For example, three committed and two rolled-back jobs leave three folders.
        var keep=new HashSet<string>(grave.Where(x=>x.Item3=="committed").OrderByDescending(x=>x.Item2).Take(2).Select(x=>x.Item1),StringComparer.OrdinalIgnoreCase);
        foreach(var settled in grave.Where(x=>x.Item3=="rolled-back").OrderByDescending(x=>x.Item2).Take(1)) keep.Add(settled.Item1);
        // Takes helper.lock with FileShare.None, so a job still held by a helper makes the open
        // throw and is skipped. It then walks every subfolder breadth-first, and any reparse point
        // aborts that job, so the recursive Delete runs only on a tree without links. The lock is
        // closed before the delete because the lock file lives inside the job.
        foreach(var old in grave.Where(x=>!keep.Contains(x.Item1))){try{var job=ValidateJob(old.Item1,work);using(var owner=new FileStream(Path.Combine(job,"helper.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){var pending2=new Queue<string>();pending2.Enqueue(job);while(pending2.Count>0)foreach(var e in Directory.GetFileSystemEntries(pending2.Dequeue())){var a=File.GetAttributes(e);if((a&FileAttributes.ReparsePoint)!=0)throw new IOException("更新备份含链接，保留目录。");if((a&FileAttributes.Directory)!=0)pending2.Enqueue(e);}}Directory.Delete(job,true);}catch(Exception){}}
    }
    /// <summary>
    /// Adds each name from owned.json after SafeRelative and PackageFile checks; one bad name
    /// throws for the whole read rather than being dropped. Names compare case-insensitively, so
    /// "Assets/x.png" and "assets/x.png" count once.
    /// </summary>
    internal static HashSet<string> Owned(string root,string work=null){var file=Path.Combine(InstallState(root,work),"owned.json");var items=new HashSet<string>(Baseline,StringComparer.OrdinalIgnoreCase);if(File.Exists(file))foreach(var x in Read<List<string>>(file)){UpdateSecurity.SafeRelative(x);if(!UpdateSecurity.PackageFile(x))throw new InvalidDataException("更新文件清单无效。");items.Add(x);}return items;}
    internal static void Preflight(string root,List<string> files,string work=null)
    {
        // Trimming the trailing backslash makes "C:\" equal its trimmed path root, so the check
        // below refuses a drive root.
        var full=Path.GetFullPath(root).TrimEnd('\\');
        if(full==Path.GetPathRoot(full).TrimEnd('\\')||!File.Exists(Path.Combine(full,"PowerDesktop.exe"))) throw new InvalidDataException("桌宠安装目录无效。");
        // Every name must resolve inside root and be a package file. An existing read-only target
        // is refused here, before anything is backed up or replaced.
        foreach(var name in files){var path=UpdateSecurity.Within(full,name);if(!UpdateSecurity.PackageFile(name))throw new InvalidDataException("更新包含非程序文件。");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReadOnly)!=0)throw new IOException("程序文件为只读，请解除只读后重试。");}
        // Creates and flushes a uniquely named file with CreateNew, then deletes it, to prove the
        // directory is writable before Apply starts changing it.
        var probe=UpdateSecurity.Within(full,".power-update-write-"+Guid.NewGuid().ToString("N"));
        using(var stream=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None))stream.Flush(true);File.Delete(probe);
    }
    /// <summary>
    /// Returns a journal in state awaiting-health; the caller must then Commit or Rollback it. The
    /// optional fault callback gets the count of files replaced so far (1, 2, …) after each one,
    /// and an exception from it takes the same rollback path as a failed copy.
    /// </summary>
    internal static UpdateJournal Apply(string root,string staging,string job,List<string> files,string work=null,Action<int> fault=null)
    {
        Preflight(root,files,work);
        // previousOwned snapshots the owned set before any change; Rollback writes it back and
        // Commit extends it with the new names.
        var j=new UpdateJournal{root=Path.GetFullPath(root),files=new List<UpdateFileRecord>(),previousOwned=Owned(root,work).ToList()};
        foreach(var name in files)
        {
            // item.existed decides what Rollback does: restore the backup, or delete a file the
            // update added.
            var target=UpdateSecurity.Within(root,name);var backup=UpdateSecurity.Within(Path.Combine(job,"backup"),name);var item=new UpdateFileRecord{name=name,existed=File.Exists(target)};
            // Copying without overwrite throws if a backup already exists. The flushed copy's hash
            // lets Rollback detect a damaged backup before restoring it.
            if(item.existed){Directory.CreateDirectory(Path.GetDirectoryName(backup));File.Copy(target,backup,false);using(var s=new FileStream(backup,FileMode.Open,FileAccess.Write,FileShare.None))s.Flush(true);item.backupHash=UpdateSecurity.HashFile(backup);}j.files.Add(item);
        }
        // The journal is written before pending.json, so a recovery that finds pending also finds
        // the journal. Pending exists before the first file is replaced, so a crash mid-copy is
        // rolled back at the next launch. Only then is the state saved as installing.
        Save(Path.Combine(job,"journal.json"),j);Save(Path.Combine(InstallState(root,work),"pending.json"),new UpdatePending{job=job});j.state="installing";Save(Path.Combine(job,"journal.json"),j);
        // Files are replaced in journal order; on success the awaiting-health state is saved for
        // RunHelper's health wait.
        try
        {int n=0;foreach(var item in j.files){ReplaceCopy(UpdateSecurity.Within(staging,item.name),UpdateSecurity.Within(root,item.name));if(fault!=null)fault(++n);}j.state="awaiting-health";Save(Path.Combine(job,"journal.json"),j);return j;}
        catch{Rollback(j,job,work);throw;}
    }
    static void ReplaceCopy(string source,string target)
    {
        // Copies through a sibling temp file, so the target changes in one File.Replace or
        // File.Move step instead of being written in place. The finally removes the temp file if
        // any step before the swap fails.
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        var temp=target+".power-update-"+Guid.NewGuid().ToString("N");
        try{File.Copy(source,temp,false);using(var s=new FileStream(temp,FileMode.Open,FileAccess.Write,FileShare.None))s.Flush(true);if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
    internal static void Rollback(UpdateJournal journal,string job,string work=null)
    {
        // Restoring continues past failures. With three files where the second backup's hash
        // differs, the first and third are still restored, and the error is thrown afterwards.
        var exceptions=new List<Exception>();
        foreach(var item in journal.files)
        {
            // The name is checked again because it comes from journal.json on disk. A backup is
            // used only when its hash matches the one Apply recorded.
            try{if(!UpdateSecurity.PackageFile(item.name))throw new InvalidDataException("恢复文件清单无效。");var target=UpdateSecurity.Within(journal.root,item.name);if(item.existed){var backup=UpdateSecurity.Within(Path.Combine(job,"backup"),item.name);if(UpdateSecurity.HashFile(backup)!=item.backupHash)throw new InvalidDataException("更新备份校验失败。");ReplaceCopy(backup,target);}else if(File.Exists(target))File.Delete(target);}catch(Exception ex){exceptions.Add(ex);}
        }
        // Throwing here skips the saves below, so pending.json and the journal state stay as they
        // were and a later RecoverBeforeLaunch retries the rollback.
        if(exceptions.Count>0)throw new IOException("部分旧文件尚未恢复，更新备份已保留。",exceptions[0]);
        // Reached only when every file was restored: owned.json returns to the pre-update set, the
        // state becomes rolled-back, then pending is cleared, which also makes the job eligible
        // for Cleanup.
        Save(Path.Combine(InstallState(journal.root,work),"owned.json"),journal.previousOwned);journal.state="rolled-back";Save(Path.Combine(job,"journal.json"),journal);ClearPending(journal.root,work);
    }
    internal static void Commit(UpdateJournal journal,string job,string version,string work=null)
    {
        // The new owned list is the previous set plus every updated name, de-duplicated
        // case-insensitively. It is written before the journal is marked committed and pending is
        // cleared.
        Save(Path.Combine(InstallState(journal.root,work),"owned.json"),journal.previousOwned.Concat(journal.files.Select(x=>x.name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        journal.version=version;SaveCommitted(journal,job);ClearPending(journal.root,work);
    }
    static void SaveCommitted(UpdateJournal journal,string job)
    {
        // If the save fails, the in-memory state goes back to its previous value, so RunHelper's
        // catch still sees an uncommitted journal and rolls back.
        var previous=journal.state;
        try{journal.state="committed";Save(Path.Combine(job,"journal.json"),journal);}
        catch{journal.state=previous;throw;}
    }
    /// <summary>
    /// A missing pending.json is not an error here.
    /// </summary>
    static void ClearPending(string root,string work){var pending=Path.Combine(InstallState(root,work),"pending.json");if(File.Exists(pending))File.Delete(pending);}
    internal static void WriteHealth(string[] args)
    {
        // Runs in a candidate pet started with "--update-health <path> <nonce>"; any other
        // argument list returns without writing.
        if(args.Length!=3||args[0]!="--update-health")return;
        var path=Path.GetFullPath(args[1]);var job=ValidateJob(Path.GetDirectoryName(path));
        // The path must be health.json directly inside a valid job folder, and the nonce must be
        // 32 lowercase hex digits.
        if(Path.GetFileName(path)!="health.json"||!Regex.IsMatch(args[2],"^[a-f0-9]{32}$"))throw new InvalidDataException("更新健康标记无效。");
        // Healthy matches the nonce, version and pid. StopRecoveredCandidate uses the pid and UTC
        // start ticks to find this process again.
        using(var process=Process.GetCurrentProcess())Save(Path.Combine(job,"health.json"),new UpdateHealth{nonce=args[2],version=UpdateSecurity.CurrentVersion,pid=process.Id,started=process.StartTime.ToUniversalTime().Ticks});
    }
    /// <summary>
    /// Returns true when the pet may go on starting, false when it should exit. Nothing pending, or
    /// a pending job already committed or rolled-back, gives true; a stale pending file is cleared.
    /// Otherwise it either finds helper.lock held or starts Updater.exe in recovery mode, and
    /// returns false in both cases.
    /// </summary>
    internal static bool RecoverBeforeLaunch(string root)
    {
        var state=InstallState(root);var pending=Path.Combine(state,"pending.json");if(!File.Exists(pending))return true;
        var job=ValidateJob(Read<UpdatePending>(pending).job);var journal=Read<UpdateJournal>(Path.Combine(job,"journal.json"));
        // This is the same root check as ReadJournal: a pending job recorded for another install
        // directory is refused.
        var normalized=Path.GetFullPath(journal.root).TrimEnd('\\');if(!string.Equals(normalized,Path.GetFullPath(root).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新恢复目录不匹配。");
        if(journal.state=="committed"||journal.state=="rolled-back"){ClearPending(root,null);return true;}
        FileStream owner=null;
        // An IOException on this exclusive open means another process holds helper.lock, as
        // RunHelper does for its whole run, so this pet stays out of the way.
        try{owner=new FileStream(Path.Combine(job,"helper.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){return false;}
        // The lock is held only while Updater.exe is checked against the plan's helper hash. It is
        // released before the start, so the recovery helper can take it.
        using(owner){
            var stagedPlan=Read<UpdatePlan>(Path.Combine(job,"plan.json"));var updater=Path.Combine(job,"Updater.exe");
            if(UpdateSecurity.HashFile(updater)!=stagedPlan.helperHash)throw new InvalidDataException("更新恢复助手校验失败。");
        }
        var current=Process.GetCurrentProcess();
        // The helper gets this pet's pid and UTC start ticks, which WaitForOld uses to wait for
        // this process to exit before rolling back.
        var start=new ProcessStartInfo(Path.Combine(job,"Updater.exe"),"--recover-update \""+Path.Combine(job,"plan.json")+"\" "+current.Id+" "+current.StartTime.ToUniversalTime().Ticks){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=job};
        Process.Start(start);return false;
    }
    /// <summary>
    /// Waits up to 45 seconds for the identified pet to exit, and throws if the id now names a
    /// different process.
    /// </summary>
    static void WaitForOld(int id,long started,string expectedPath)
    {
        // A missing process counts as already exited. Start time and executable path guard against
        // a reused id. The exit is polled: under Mono WaitForExit returns at once for a process
        // that is not a child.
        Process old=null;try{old=Process.GetProcessById(id);}catch(ArgumentException){return;}using(old)
        {try{if(old.HasExited)return;if(!Same(old,started,expectedPath))throw new InvalidDataException("旧进程身份不匹配。");for(var wait=Stopwatch.StartNew();!old.HasExited;Thread.Sleep(100))if(wait.ElapsedMilliseconds>45000)throw new IOException("旧桌宠尚未退出，更新已停止。");}
        catch(InvalidOperationException){if(!old.HasExited)throw;}}
    }
    /// <summary>
    /// Whether this is the process started at those UTC ticks from exe. Under Mono MainModule is the
    /// runtime (mono-sgen) and StartTime is recomputed from the boot time on each read (it moves by
    /// a few ms), so there the pid and a start within a second name it.
    /// </summary>
    static bool Same(Process process,long started,string exe){long ticks=process.StartTime.ToUniversalTime().Ticks;return Type.GetType("Mono.Runtime")!=null?Math.Abs(ticks-started)<TimeSpan.TicksPerSecond:ticks==started&&string.Equals(Path.GetFullPath(process.MainModule.FileName),Path.GetFullPath(exe),StringComparison.OrdinalIgnoreCase);}
    static Process StartPet(string root,string arguments="")
    {
        // RunHelper keeps the process started with health arguments as the candidate it watches
        // and may stop.
        return Process.Start(new ProcessStartInfo(Path.Combine(root,"PowerDesktop.exe"),arguments){UseShellExecute=false,WorkingDirectory=root});
    }
    static void StopCandidate(Process process)
    {
        // A null or already exited process needs no stopping.
        if(process==null||process.HasExited)return;
        int id=process.Id;
        // Posts message 0x0010 to every top-level window whose owning process id equals the
        // candidate's; the lambda returns true so enumeration continues.
        EnumWindows(delegate(IntPtr hwnd,IntPtr value){uint owner;GetWindowThreadProcessId(hwnd,out owner);if(owner==id)PostMessage(hwnd,0x0010,IntPtr.Zero,IntPtr.Zero);return true;},IntPtr.Zero);
        // Waits 3 s, then kills and waits up to 5 s more; a process still running after that
        // throws.
        if(!process.WaitForExit(3000)){process.Kill();if(!process.WaitForExit(5000))throw new IOException("新进程无法停止，已保留恢复备份。");}
    }
    internal static bool Healthy(string marker,string nonce,string version,int pid)
    {
        // A missing or unreadable marker counts as not yet healthy, so the caller keeps polling.
        if(!File.Exists(marker))return false;try{var h=Read<UpdateHealth>(marker);return h.nonce==nonce&&h.version==version&&h.pid==pid;}catch(Exception){return false;}
    }
    static void StopRecoveredCandidate(UpdateJournal journal,UpdatePlan plan,string job)
    {
        // The pid and start come from the journal. If the journal still has pid 0, for instance
        // after a crash before they were saved, the health marker is used when its nonce and
        // version match the plan.
        int pid=journal.candidatePid;long started=journal.candidateStart;
        var marker=Path.Combine(job,"health.json");
        if(pid==0&&File.Exists(marker)){var h=Read<UpdateHealth>(marker);if(h.nonce==plan.nonce&&h.version==plan.version){pid=h.pid;started=h.started;}}
        // Without a known pid and start time, there is no candidate to stop.
        if(pid<=0||started<=0)return;
        Process process;try{process=Process.GetProcessById(pid);}catch(ArgumentException){return;}
        // The process is stopped only if Same confirms it is the pet started from this install's
        // exe.
        using(process){try{if(!process.HasExited&&Same(process,started,Path.Combine(plan.root,"PowerDesktop.exe")))StopCandidate(process);}
        catch(InvalidOperationException){if(!process.HasExited)throw;}}
    }
    internal static void VerifyStaged(string staging,string version)
    {
        var exe=Path.Combine(staging,"PowerDesktop.exe");var version2=AssemblyName.GetAssemblyName(exe).Version;if(version2.Major!=UpdateSecurity.VersionOf(version).Major||version2.Minor!=UpdateSecurity.VersionOf(version).Minor||version2.Build!=UpdateSecurity.VersionOf(version).Build)throw new InvalidDataException("程序版本与签名清单不一致。");
        // Runs the staged exe with --verify-assets inside staging. After 45 s it is killed and
        // this throws; a nonzero exit code also throws.
        using(var process=Process.Start(new ProcessStartInfo(exe,"--verify-assets"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=staging})){if(!process.WaitForExit(45000)){process.Kill();process.WaitForExit(5000);throw new IOException("新版素材校验超时。");}if(process.ExitCode!=0)throw new InvalidDataException("新版程序或素材不完整。");}
    }
    /// <summary>
    /// Serves as the entry for "--apply-update &lt;plan&gt;" and "--recover-update &lt;plan&gt;
    /// &lt;pid&gt; &lt;ticks&gt;". It returns 0 after a commit or a finished recovery and 1 after a
    /// failed install, writing result.json for these outcomes. Check reads that file when the
    /// helper exits early.
    /// </summary>
    internal static int RunHelper(string[] args)
    {
        if(args.Length<2)throw new InvalidDataException("缺少更新计划。");
        var job=ValidateJob(Path.GetDirectoryName(Path.GetFullPath(args[1])));
        // plan.json must name the folder it sits in, so a plan copied into another job is refused.
        var plan=Read<UpdatePlan>(Path.Combine(job,"plan.json"));if(Path.GetFullPath(plan.job)!=job)throw new InvalidDataException("更新计划路径不匹配。");
        if(!Regex.IsMatch(plan.nonce,"^[a-f0-9]{32}$")||plan.parentPid<=0||plan.parentStart<=0)throw new InvalidDataException("更新计划身份无效。");
        UpdateSecurity.VersionOf(plan.version);UpdateSecurity.VersionOf(plan.currentVersion);UpdateSecurity.Within(plan.root,"PowerDesktop.exe");
        UpdateJournal journal=null;Process started=null;bool mayRecover=false;
        // The mutex is per install root, so two helpers for one install cannot run together even
        // from different jobs. helper.lock is per job and is what RecoverBeforeLaunch and Cleanup
        // probe.
        using(var mutex=new Mutex(false,"Local\\PowerDesktopUpdate-"+RootKey(plan.root)))
        using(var owner=new FileStream(Path.Combine(job,"helper.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            // WaitOne(0) does not block. An abandoned mutex, left by an owner that exited without
            // releasing it, counts as acquired.
            bool locked=false;try{try{locked=mutex.WaitOne(0);}catch(AbandonedMutexException){locked=true;}
            if(!locked)throw new IOException("这个桌宠正在更新，请稍后再试。");
            if(args[0]=="--recover-update")
            {
                if(args.Length!=4||!int.TryParse(args[2],out var parentPid)||!long.TryParse(args[3],out var parentStart))throw new InvalidDataException("恢复进程参数无效。");
                // mayRecover turns on once the old pet is gone, so if recovery fails from here the
                // catch restarts the pet itself.
                WaitForOld(parentPid,parentStart,Path.Combine(plan.root,"PowerDesktop.exe"));mayRecover=true;
                journal=ReadJournal(job,plan.root);
                if(journal.state!="committed"&&journal.state!="rolled-back"){StopRecoveredCandidate(journal,plan,job);Rollback(journal,job);}else ClearPending(plan.root,null);
                StartPet(plan.root);Save(Path.Combine(job,"result.json"),new{ok=false,recovered=true,message="已恢复更新前版本。"});return 0;
            }
            // The running exe must still be the one Check hashed; an install changed since the
            // check stops here, before anything is extracted.
            if(UpdateSecurity.HashFile(Path.Combine(plan.root,"PowerDesktop.exe"))!=plan.oldExeHash)throw new InvalidDataException("当前程序已发生变化，请重新检查更新。");
            // The saved envelope is verified against the public key again here, rather than
            // trusting the check done in the pet.
            var manifest=UpdateSecurity.Verify(File.ReadAllText(Path.Combine(job,"manifest.json")),UpdateSecurity.PublicKey(),plan.currentVersion);
            // The signed version must equal the planned one and be newer than plan.currentVersion.
            if(manifest.version!=plan.version||UpdateSecurity.VersionOf(manifest.version)<=UpdateSecurity.VersionOf(plan.currentVersion))throw new InvalidDataException("更新版本无效。");
            // ExtractVerified returns the relative names to install; this list drives Preflight,
            // Apply and the new owned.json.
            var staging=Path.Combine(job,"verified");var files=UpdateSecurity.ExtractVerified(Path.Combine(job,"package.zip"),manifest.packages.windows,staging);
            VerifyStaged(staging,manifest.version);Preflight(plan.root,files);
            // Writing the nonce to ready is the signal Check polls for before closing the pet.
            // Every step that leaves the install untouched has already run.
            File.WriteAllText(Path.Combine(job,"ready"),plan.nonce);
            // mayRecover turns on only after WaitForOld returns, since only then is the old pet
            // gone and must be restarted on failure.
            WaitForOld(plan.parentPid,plan.parentStart,Path.Combine(plan.root,"PowerDesktop.exe"));mayRecover=true;
            if(UpdateSecurity.HashFile(Path.Combine(plan.root,"PowerDesktop.exe"))!=plan.oldExeHash)throw new InvalidDataException("当前程序已发生变化，已取消更新。");
            journal=Apply(plan.root,staging,job,files);
            // A stale marker is deleted before the candidate starts, so only this run's
            // WriteHealth can satisfy Healthy.
            var marker=Path.Combine(job,"health.json");if(File.Exists(marker))File.Delete(marker);started=StartPet(plan.root,"--update-health \""+marker+"\" "+plan.nonce);
            // The candidate's identity goes into the journal, so a recovery after a helper crash
            // can stop it before rolling back.
            journal.candidatePid=started.Id;journal.candidateStart=started.StartTime.ToUniversalTime().Ticks;Save(Path.Combine(job,"journal.json"),journal);
            // Polls every 200 ms for up to 25 s while the candidate runs. Once the marker matches,
            // it waits 3 s more and passes only if the candidate is still alive, so a pet that
            // writes its marker and crashes a second later fails.
            var watch=Stopwatch.StartNew();bool ok=false;while(watch.Elapsed.TotalSeconds<25&&!started.HasExited){if(Healthy(marker,plan.nonce,manifest.version,started.Id)){Thread.Sleep(3000);ok=!started.HasExited;break;}Thread.Sleep(200);}
            if(!ok)throw new IOException("新版启动检查未通过。");
            Commit(journal,job,manifest.version);Save(Path.Combine(job,"result.json"),new{ok=true,version=manifest.version});return 0;
            }
            catch(Exception ex)
            {
                // Filled only when the rollback itself fails, and then reported next to the
                // original error.
                string rollbackError="";
                // Until WaitForOld has returned, the old pet may still be running, so nothing is
                // restarted and only the error is recorded.
                if(mayRecover)
                {
                    try
                    {
                        // Apply can fail after writing the journal, for example when its own
                        // Rollback threw, leaving the local variable null. The journal is read
                        // back from disk so the rollback can be retried.
                        if(journal==null&&File.Exists(Path.Combine(job,"journal.json")))journal=ReadJournal(job,plan.root);
                        if(journal==null||journal.state!="committed")
                        {
                            // A committed journal is left alone. Otherwise the candidate is
                            // stopped, files are restored unless already rolled back, and the old
                            // version starts again. With no journal file, nothing was replaced, so
                            // only the restart happens.
                            StopCandidate(started);if(journal!=null&&journal.state!="rolled-back")Rollback(journal,job);StartPet(plan.root);
                        }
                    }
                    catch(Exception rollback){rollbackError=rollback.Message;}
                }
                // Result for a failed install, read by Check if the pet is still waiting on ready.
                Save(Path.Combine(job,"result.json"),new{ok=false,message=ex.Message,rollbackError});return 1;
            }
            finally{if(started!=null)started.Dispose();if(locked)mutex.ReleaseMutex();}
        }
    }
    /// <summary>
    /// 检查更新: fetches the signed manifest and, when it names a newer version, downloads the
    /// package behind UpdateProgress, writes the job RunHelper reads (plan, manifest, package and
    /// Updater.exe: a copy of this exe with its config and, off Windows, the API stand-in, which the
    /// staged exe finds through LD_LIBRARY_PATH), starts "Updater.exe --apply-update plan.json" and
    /// closes the pet once the helper writes ready. An up-to-date, refused or failed check is told
    /// in one sentence.
    /// </summary>
    internal static async void Check(Form pet,Action<string> tell)
    {
        // Declared outside the try so the catch can close the progress window.
        UpdateProgress progress=null;
        // An async void method has no caller to receive exceptions, so every failure, including
        // those after an await, ends in this catch.
        try
        {
            string envelope;using(var http=new HttpClient())envelope=await http.GetStringAsync(UpdateSecurity.ManifestUrl);
            // Only the windows package entry of the verified manifest is used.
            var manifest=UpdateSecurity.Verify(envelope,UpdateSecurity.PublicKey(),UpdateSecurity.CurrentVersion);var package=manifest.packages.windows;
            // An up-to-date install returns before any job folder is created.
            if(UpdateSecurity.VersionOf(manifest.version)<=UpdateSecurity.VersionOf(UpdateSecurity.CurrentVersion)){tell("帕瓦已是最新版本（"+UpdateSecurity.CurrentVersion+"）。");return;}
            // A 32-hex Guid name makes the folder pass ValidateJob.
            var job=Path.Combine(WorkRoot,"jobs",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(job);progress=new UpdateProgress();
            // The progress total is package.size; the attempt count is not shown.
            await UpdateDownload.Run(package,Path.Combine(job,"package.zip"),CancellationToken.None,(received,attempt)=>progress.Report("正在下载帕瓦 "+manifest.version+"…",received,package.size));
            // The raw signed envelope is saved, not the parsed manifest, so RunHelper can verify
            // the signature itself.
            File.WriteAllText(Path.Combine(job,"manifest.json"),envelope);
            // Copies the running program's files under Updater names: PowerDesktop.exe.config
            // becomes Updater.exe.config, while libwin32stub.so keeps its name. Files that are
            // absent are skipped.
            foreach(var name in new[]{"PowerDesktop.exe","PowerDesktop.exe.config","libwin32stub.so"})if(File.Exists(Path.Combine(Program.Root,name)))File.Copy(Path.Combine(Program.Root,name),Path.Combine(job,name.Replace("PowerDesktop","Updater")));
            // oldExeHash lets RunHelper notice an install that changed after this check.
            // helperHash is what RecoverBeforeLaunch checks before starting this copy again.
            var plan=new UpdatePlan{root=Program.Root,job=job,version=manifest.version,currentVersion=UpdateSecurity.CurrentVersion,nonce=Guid.NewGuid().ToString("N"),oldExeHash=UpdateSecurity.HashFile(Path.Combine(Program.Root,"PowerDesktop.exe")),helperHash=UpdateSecurity.HashFile(Path.Combine(job,"Updater.exe"))};
            // The pet's identity lets the helper's WaitForOld wait for exactly this process.
            using(var self=Process.GetCurrentProcess()){plan.parentPid=self.Id;plan.parentStart=self.StartTime.ToUniversalTime().Ticks;}
            Save(Path.Combine(job,"plan.json"),plan);progress.Report("正在校验并安装帕瓦 "+manifest.version+"…",package.size,package.size);
            string ready=Path.Combine(job,"ready"),result=Path.Combine(job,"result.json");
            // Waits until ready holds this plan's nonce; other content keeps it waiting. If the
            // helper exits first, its result.json message, or a generic one, becomes the error
            // told to the user.
            using(var helper=Process.Start(new ProcessStartInfo(Path.Combine(job,"Updater.exe"),"--apply-update \""+Path.Combine(job,"plan.json")+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=job,EnvironmentVariables={["LD_LIBRARY_PATH"]=Program.Root}}))
                while(!File.Exists(ready)||File.ReadAllText(ready)!=plan.nonce){if(helper.HasExited)throw new IOException(File.Exists(result)?(string)Read<Dictionary<string,object>>(result)["message"]:"更新助手意外退出。");await Task.Delay(200);}
            // Closing the pet lets the helper's WaitForOld return and the install begin.
            progress.Dispose();pet.Close();
        }
        catch(Exception error){if(progress!=null)progress.Dispose();tell("更新没有完成："+error.Message);}
    }
    static UpdateJournal ReadJournal(string job,string root)
    {
        // Reads a job's journal and refuses it when its root, compared as a full path with the
        // trailing backslash trimmed and case ignored, differs from the expected root.
        var journal=Read<UpdateJournal>(Path.Combine(job,"journal.json"));
        string plannedRoot=Path.GetFullPath(journal.root).TrimEnd('\\');
        if(!string.Equals(plannedRoot,Path.GetFullPath(root).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新恢复目录不匹配。");
        return journal;
    }
    /// <summary>
    /// Callback for EnumWindows; returning true continues the enumeration.
    /// </summary>
    delegate bool EnumWindow(IntPtr window,IntPtr value);
    /// <summary>
    /// StopCandidate alone uses these user32 imports, to find and message the candidate's windows.
    /// </summary>
    [DllImport("user32.dll")]static extern bool EnumWindows(EnumWindow callback,IntPtr value);
    [DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
    [DllImport("user32.dll")]static extern bool PostMessage(IntPtr window,uint message,IntPtr w,IntPtr l);
}
}
