/*
 * Plain data holders for update state: a plan, per-file records, a journal, a pending job and a
 * health report. Public fields with non-null string defaults keep every value present even when
 * unset.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace PowerDesktop
{
    internal sealed class UpdatePlan { public int parentPid; public long parentStart; public string root="", job="", version="", currentVersion="", nonce="", oldExeHash="", helperHash=""; }
    internal sealed class UpdateFileRecord { public bool existed; public string name="", backupHash=""; }
    internal sealed class UpdateJournal {
        /// <summary>
        /// A journal starts in the "prepared" state with empty file and ownership lists.
        /// </summary>
        public int candidatePid; public long candidateStart; public string root="", version="", state="prepared";
        public List<UpdateFileRecord> files=new List<UpdateFileRecord>(); public List<string> previousOwned=new List<string>(); }
    internal sealed class UpdatePending { public string job=""; }
    internal sealed class UpdateHealth { public int pid; public long started; public string nonce="", version=""; }
}
