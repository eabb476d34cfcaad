/*
 * Loads battle effect sprite sheets, plans which effects each battle event shows, and draws them
 * over the arena. Load reads a JSON manifest, asks Plans which effect ids the battle will use, and
 * decodes only those sheets into premultiplied bitmaps under a byte budget. Plans turns each event
 * into rows of timed effects, keyed by id and side. Draw takes the current event index and time,
 * walks back through recent events' plans, and blits the frame for each effect still playing.
 * Saved battle reports are kept separately as one JSON file per GUID, written through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Drawing.Drawing2D;

namespace PowerDesktop {
internal sealed class BattleFxInfo { public int size,frames,columns,duration; }
internal sealed class BattleFxManifest {
    public int version,maxLayers,maxSideLayers; public long maxDecodedBytes;
    public Dictionary<string,BattleFxInfo> effects; public Dictionary<string,string> cueEffects; }
internal sealed class BattleFxPlan { internal string Id,Mode; internal int Side,Source,Target,Priority; internal double Start,Duration; }
internal sealed class BattleEffectAssets : IDisposable {
    internal readonly Dictionary<string,Bitmap> Images=new Dictionary<string,Bitmap>();
    internal BattleFxManifest Manifest; internal long DecodedBytes; internal int DecodeCount;
    /// <summary>
    /// Returns empty assets with a null Manifest when no manifest file exists, which makes Plan
    /// yield no rows and Draw return 0. A sheet whose file is missing, whose dimensions are wrong,
    /// or which the Bitmap constructor rejects with ArgumentException is skipped and not charged to
    /// the budget. Any other failure disposes every bitmap loaded so far and rethrows.
    /// </summary>
    internal static BattleEffectAssets Load(BattleResult result) {
        BattleEffectAssets assets=new BattleEffectAssets();
        try {
            string root=Path.Combine(BattlePetArt.Root,"fx");
            string manifestPath=Path.Combine(root,"manifest.json");
            if(!File.Exists(manifestPath)) return assets;
            assets.Manifest=MessengerStore.Json().Deserialize<BattleFxManifest>(File.ReadAllText(manifestPath));
            List<List<BattleFxPlan>> plans=BattleEffects.Plans(result,assets.Manifest);
            foreach(string id in plans.SelectMany(x=>x).Select(p=>p.Id).Distinct()) {
                BattleFxInfo info=assets.Manifest.effects[id];
                // Each sheet must be a 4x4 grid of 16 square frames, each frame at most 160 pixels
                // on a side.
                if(info.size>160 || info.size<1 || info.frames!=16 || info.columns!=4)
                    throw new InvalidDataException("Invalid effect manifest");
                string path=Path.Combine(root,id+".png");
                if(!File.Exists(path)) continue;
                // Bytes for 16 frames at 4 bytes per pixel. For example, size 96 gives 96*96*16*4
                // = 589,824.
                long budget=(long)info.size*info.size*16L*4L;
                if(assets.DecodedBytes+budget>assets.Manifest.maxDecodedBytes)
                    throw new InvalidDataException("Effect memory budget exceeded");
                try {
                    using(Bitmap src=new Bitmap(path)) {
                    if(src.Width!=info.size*4 || src.Height!=info.size*4) continue;
                    // Redraws the sheet into a premultiplied-alpha bitmap. SourceCopy copies each
                    // pixel's alpha as it is, instead of blending it over the empty target.
                    Bitmap premultiplied=new Bitmap(src.Width,src.Height,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    try {
                        using(Graphics g=Graphics.FromImage(premultiplied)) {
                            g.CompositingMode=CompositingMode.SourceCopy;
                            g.DrawImageUnscaled(src,0,0);
                        }
                        assets.Images.Add(id,premultiplied);
                    } catch {
                        // Once added to Images, the bitmap is disposed by Dispose.
                        premultiplied.Dispose(); throw;
                    }
                    assets.DecodedBytes+=budget; assets.DecodeCount++;
                    }
                } catch(ArgumentException) {}
            }
            return assets;
        } catch { assets.Dispose(); throw; }
    }
    public void Dispose() { foreach(Bitmap b in Images.Values) b.Dispose(); Images.Clear(); DecodedBytes=0; }
}
internal static class BattleEffects {
    static string Element(string skill) {
        switch(skill) {
            case "spell_fire": return "fire";
            case "spell_water": return "water";
            case "spell_thunder": return "thunder";
            case "spell_rock": return "rock";
            default: return null;
        }
    }
    /// <summary>
    /// Builds one plan list per event, in event order, so Draw can index plans by event. The
    /// "before" state is the previous event's state. Entry events use their own state, and event 0
    /// also compares with itself because Math.Max(0, i-1) is 0.
    /// </summary>
    internal static List<List<BattleFxPlan>> Plans(BattleResult r,BattleFxManifest manifest) {
        List<BattleComboMotion> chains=BattleComboMotion.Build(r.events,r.pets);
        return r.events.Select((e,i)=>Plan(e,e.type=="entry"?e.state:r.events[Math.Max(0,i-1)].state,
            BattleMotion.Impact(e,chains[i]),manifest)).ToList();
    }
    /// <summary>
    /// Times are in the same units as hit, which is the impact time from BattleMotion.Impact. Rows
    /// come back sorted by Priority, so lower numbers are drawn first and win the per-side layer
    /// limits in Draw.
    /// </summary>
    internal static List<BattleFxPlan> Plan(BattleEvent e,List<BattleFrame> before,double hit,BattleFxManifest manifest) {
        List<BattleFxPlan> rows=new List<BattleFxPlan>();
        if(manifest==null) return rows;
        HashSet<string> seen=new HashSet<string>();
        // An actor outside 0..1 falls back to side 0, and an out-of-range target falls back to the
        // source.
        int source=e.actor>=0 && e.actor<2 ? e.actor : 0;
        int target=e.target>=0 && e.target<2 ? e.target : source;
        Action<string,int,double,double,string,int> add=delegate(string id,int owner,double start,double duration,string mode,int priority) {
            // Rejects a side other than 0 or 1, ids missing from the manifest, and a second row
            // for the same id on the same side. The first add for a pair wins.
            if(owner<0 || owner>1 || !manifest.effects.ContainsKey(id) || !seen.Add(id+":"+owner)) return;
            // A duration of 0 or less means the manifest's duration for that effect is used.
            rows.Add(new BattleFxPlan{Id=id,Side=owner,Start=start,Duration=duration>0 ? duration : manifest.effects[id].duration,
                Mode=mode,Source=source,Target=target,Priority=priority});
        };
        if(e.type=="entry") {
            for(int i=0;i<2;i++) if(e.changed!=null && e.changed[i]) add("entry",i,180,420,"home",0);
            return rows;
        }
        if(e.type=="bout_end") {
            for(int i=0;i<2;i++) if(e.retired!=null && e.retired[i]) add("exit",i,300,350,"home",0);
            return rows;
        }
        if(e.type=="result") return rows;
        if(e.type=="start") for(int i=0;i<2;i++) add("entry",i,0,420,"home",1);
        if(e.type=="cast") {
            add("cast_charge",source,60,220,"follow",0);
            string element=Element(e.skill);
            // The projectile flies from 280 until impact. For example, hit 700 gives a duration of
            // 420, and it never falls below 1.
            if(element!=null) add(element+"_projectile",target,280,Math.Max(1,hit-280),"projectile",0);
        }
        for(int i=0;i<2;i++) {
            // Despite its name, damage is HP after minus HP before, so a negative value means HP
            // was lost and a positive value means HP was gained.
            int damage=e.state[i].hp-before[i].hp, mana=e.state[i].mp-before[i].mp;
            if(damage<0) {
                // Picks the hit effect: the element's hit for elemental casts, then magic for
                // other casts, reflect variants, and named skills, with impact as the fallback.
                string id=e.type=="cast" ? Element(e.skill)!=null ? Element(e.skill)+"_hit" : "magic"
                    : e.type=="reflect" ? e.skill=="magic_reflect" ? "magic_reflect" : "physical_reflect"
                    : e.skill=="poison" ? "poison" : e.skill=="neurotoxin" ? "neurotoxin"
                    : e.skill=="cleave"||e.skill=="karma" ? "heavy" : e.skill=="breach" ? "pierce"
                    : e.skill=="mana_strike" ? "mental_strike" : "impact";
                // A poison tick on a pet already carrying neurotoxin shows the neurotoxin effect
                // instead.
                if(e.skill=="poison" && e.state[i].statuses!=null
                    && e.state[i].statuses.Any(s=>s.skill=="neurotoxin")) id="neurotoxin";
                add(id,i,hit,0,"follow",0);
                if(i==target && BattleMotion.Critical(e)) add("critical",i,hit,0,"follow",0);
            } else if(damage>0)
                add(e.type=="revive"?"revive":e.skill=="leech"?"leech":e.type=="absorb"?"absorb":"heal",i,hit,0,"follow",0);
            if(mana>0) add("mana_restore",i,hit,0,"follow",1);
            if(mana<0 && e.type=="drain") add("mana_drain",i,hit,0,"follow",0);
        }
        if(e.type=="heal" && e.skill=="karma") add("heal",target,hit,0,"follow",0);
        if(e.type=="absorb") add("absorb",target,hit,0,"follow",0);
        if(e.type=="revive") add("revive",target,hit,0,"follow",0);
        if(e.type=="defend") add("barrier",source,0,0,"follow",0);
        if(e.type=="miss") add("dodge",target,hit,0,"follow",0);
        if(e.type=="status" && e.skill=="poison")
            add(e.cues!=null && e.cues.Any(c=>c.skill=="neurotoxin")?"neurotoxin":"poison",target,hit,0,"follow",0);
        foreach(BattleCue cue in e.cues??new List<BattleCue>()) {
            string id;
            // Cue skills are mapped to effects through manifest.cueEffects. Pierce and breach are
            // drawn on the target at impact, and only when the target's HP actually fell. Other
            // cues go to the cue's actor, starting at 0 when their phase is "before" and at impact
            // otherwise. An out-of-range actor is dropped by add.
            if(manifest.cueEffects==null || cue.skill==null || !manifest.cueEffects.TryGetValue(cue.skill,out id)) continue; bool focus=cue.skill=="pierce"||cue.skill=="breach"; int owner=focus?target:cue.actor;
            if(focus && e.state[target].hp>=before[target].hp) continue;
            add(id,owner,focus?hit:cue.phase=="before"?0:hit,0,"follow",2);
        }
        return rows.OrderBy(p=>p.Priority).ToList();
    }
    /// <summary>
    /// Returns the number of layers drawn. Positions come from the same pose functions the pets
    /// use, so effects follow the pets.
    /// </summary>
    internal static int Draw(Graphics g,Rectangle arena,BattleResult r,List<List<BattleFxPlan>> plans,
        List<BattleComboMotion> chains,int index,double time,BattleEffectAssets art) {
        if(art==null || art.Manifest==null) return 0;
        BattleEvent e=r.events[index]; List<BattleFrame> before=e.type=="entry"?e.state:r.events[Math.Max(0,index-1)].state;
        BattlePose[] pose=new BattlePose[2];
        for(int i=0;i<2;i++) { pose[i]=BattleMotion.Pose(e,i,time,before,e.state,arena.Width,chains[index]); BattleKof.Pose(e,i,time,arena.Width,pose[i]); }
        double t=time; int drawn=0; int[] sideDrawn=new int[2]; HashSet<string> drawnKeys=new HashSet<string>();
        // Looks back up to 8 earlier events so effects started there can keep playing. t is
        // shifted by each earlier event's duration so it stays relative to that event's start. The
        // walk stops after an entry or start event, or once t passes 1400.
        for(int slot=index;slot>=Math.Max(0,index-8);slot--) {
        foreach(BattleFxPlan p in plans[slot]) {
            double age=t-p.Start; if(age<0 || age>=p.Duration) continue;
            // Later, earlier-sorted plans take precedence. Once an id and side pair is drawn,
            // older copies are skipped, and the global and per-side layer caps stop further
            // drawing.
            string key=p.Id+":"+p.Side; if(drawn>=art.Manifest.maxLayers || sideDrawn[p.Side]>=art.Manifest.maxSideLayers || drawnKeys.Contains(key))
                continue; Bitmap img; if(!art.Images.TryGetValue(p.Id,out img)) continue; BattleFxInfo info=art.Manifest.effects[p.Id];
            // The baseline sits at 76% of the arena height, 38 pixels up, and moves with the pet's
            // pose.
            float xx=(float)pose[p.Side].X,yy=arena.Height*0.76f-38+(float)pose[p.Side].Y;
            // Home effects stay fixed at 32% or 68% of the width, whatever the pet's motion.
            if(p.Mode=="home") xx=arena.Width*(p.Side==0 ? .32f : .68f);
            if(p.Mode=="projectile") {
                // Moves linearly from the source pet's X to the target pet's X. The sine term
                // lifts the projectile in an arc up to 15 pixels high at the midpoint.
                double u=age/p.Duration; xx=(float)(pose[p.Source].X+(pose[p.Target].X-pose[p.Source].X)*u);
                yy-=(float)Math.Sin(u*Math.PI)*15;
            }
            // Maps age onto frames 0 to 15. For example, age 100 of 400 gives frame 4, which is
            // column 0, row 1 of the sheet.
            int frame=Math.Min(15,(int)(age/p.Duration*16)); int s=info.size;
            GraphicsState gs=g.Save(); g.TranslateTransform(arena.X+xx,arena.Y+yy);
            // Mirrors projectiles cast from side 1 so they face left.
            if(p.Mode=="projectile" && p.Source==1) g.ScaleTransform(-1,1);
            g.InterpolationMode=InterpolationMode.NearestNeighbor;
            g.DrawImage(img,new Rectangle(-s/2,-s/2,s,s),new Rectangle(frame%4*s,frame/4*s,s,s),GraphicsUnit.Pixel);
            g.Restore(gs); drawnKeys.Add(key); sideDrawn[p.Side]++; drawn++;
        }
        if(r.events[slot].type=="entry" || r.events[slot].type=="start" || t>1400) break;
        if(slot>0) t+=BattleMotion.Duration(r.events[slot-1],chains[slot-1]);
        }
        return drawn;
    }
}

/// <summary>
/// A saved battle report. Times are Unix milliseconds.
/// </summary>
internal sealed class BattleFavorite { public string id,title; public long created,savedAt; public BattleResult result; }
internal sealed class BattleFavorites {
    readonly string directory,owner;
    internal BattleFavorites(string profile,string owner) { directory=Path.Combine(profile,"battle-favorites"); this.owner=owner; }
    /// <summary>
    /// Only ids in the strict hyphenated GUID form are accepted, and the file name uses the
    /// canonical lowercase form. Any other id throws before a path is built.
    /// </summary>
    string FileFor(string id) { Guid parsed; if(!Guid.TryParseExact(id,"D",out parsed)) throw new InvalidDataException("战报编号无效。"); return Path.Combine(directory,parsed.ToString("D")+".json"); }
    internal bool Contains(string id) { return File.Exists(FileFor(id)); }
    void Validate(BattleResult r) {
        // A report must have two pets, two accounts, one of them this owner's, and at least one
        // event. The FileFor call rejects a malformed id.
        if(r==null || r.pets.Count!=2 || r.accounts.Count!=2 || !r.accounts.Any(a=>a.id==owner) || r.events.Count==0) throw new InvalidDataException("本地战报损坏或账号不匹配。");
        FileFor(r.id);
    }
    internal void Save(BattleResult r) {
        Validate(r);
        // Saving an id that already exists does nothing, so an earlier save is never overwritten.
        if(Contains(r.id)) return;
        BattleFavorite f=new BattleFavorite{id=r.id,created=r.created,savedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            title=(r.mode=="kof"?"擂台 · ":"")+r.pets[0].name+" 对战 "+r.pets[1].name,result=r};
        Directory.CreateDirectory(directory); string final=FileFor(r.id), temp=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");
        try { byte[] data=System.Text.Encoding.UTF8.GetBytes(MessengerStore.Json().Serialize(f));
            // CreateNew fails instead of reusing an existing file, and Flush(true) pushes the data
            // to disk before the rename.
            using(FileStream fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { fs.Write(data,0,data.Length); fs.Flush(true); }
            // The finally block removes the temp file when the move or replace did not happen.
            if(File.Exists(final)) File.Replace(temp,final,null); else File.Move(temp,final);
        } finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    internal BattleFavorite Read(string id) {
        BattleFavorite f=MessengerStore.Json().Deserialize<BattleFavorite>(File.ReadAllText(FileFor(id),System.Text.Encoding.UTF8));
        // The file name, the stored id and the result id must all agree.
        // Ids are compared as GUIDs, so one stored in upper case or with braces still matches its
        // lowercase file name.
        if(f==null || !SameId(f.id,id)) throw new InvalidDataException("本地战报损坏。"); Validate(f.result); if(!SameId(f.result.id,id)) throw new InvalidDataException("本地战报编号不匹配。"); return f;
    }
    static bool SameId(string a,string b) { Guid x,y; return Guid.TryParse(a,out x) && Guid.TryParse(b,out y) && x==y; }
    internal List<BattleFavorite> List() {
        var rows=new List<BattleFavorite>(); if(!Directory.Exists(directory)) return rows;
        foreach(string file in Directory.GetFiles(directory,"*.json")) {
            // Files that fail validation, including names that are not GUIDs, are skipped rather
            // than aborting the list.
            try { rows.Add(Read(Path.GetFileNameWithoutExtension(file))); } catch(InvalidDataException) {} catch(ArgumentException) {}
        }
        // The most recently saved reports come first.
        return rows.OrderByDescending(r=>r.savedAt).ToList();
    }
    internal void Remove(string id) { File.Delete(FileFor(id)); }
}
}
