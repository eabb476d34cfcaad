/*
 * Picks and times speech-bubble lines for the pet. Update compares the brain's current state with
 * the values saved on the previous call to detect starts and changes, such as a drag, a landing, a
 * transit, a chase, sleep, a peek, a long idle or the hammer effects. Each detected event goes
 * through Trigger, which applies cooldowns and picks a catalog variant. Respond swaps the line for
 * the chosen answer. Current and Revision are what a caller reads. Revision increases on every
 * change of Current, and lines expire by time inside Update, Trigger and Respond.
 */
using System;
using System.Collections.Generic;

namespace PowerDesktop {
    /// <summary>
    /// Choices and Answers are parallel arrays: picking Choices[i] shows Answers[i].
    /// </summary>
    internal sealed class DialogueLine {
        internal string Key { get; private set; }
        internal string Text { get; private set; }
        internal string Tone { get; private set; }
        internal string[] Choices { get; private set; }
        internal string[] Answers { get; private set; }
        internal DialogueLine(string key,string text,string tone,string[] choices,string[] answers){Key=key;Text=text;Tone=tone;Choices=choices;Answers=answers;}
    }

    internal sealed class DialogueController {
        /// <summary>
        /// Keys are the normalized event names that Trigger looks up. Each entry holds three
        /// variants.
        /// </summary>
        private static readonly Dictionary<string,DialogueLine[]> catalog=CreateCatalog();
        private readonly Random random; private readonly Dictionary<string,double> lastEvent=new Dictionary<string,double>();
        private readonly Dictionary<string,int> lastVariant=new Dictionary<string,int>();
        /// <summary>
        /// The was* fields and previousState hold the brain values from the previous Update, used
        /// for edge detection.
        /// </summary>
        private bool enabled=true, wasDragging, wasTransit, wasChasing, dragHandled, landingPending;
        private bool peekHandled, idleHandled, hammerHandled;
        /// <summary>
        /// lastSpeech starts at negative infinity, so the first autonomous line is never held back
        /// by the 45-second gap.
        /// </summary>
        private string previousState; private double expiresAt, lastSpeech=double.NegativeInfinity, previousHammerTime;
        private const double LineLifetime=12,AnswerLifetime=5,AutonomousCooldown=45,EventCooldown=90;
        internal DialogueController(int seed){random=new Random(seed);}
        /// <summary>
        /// Disabling clears any visible line at once.
        /// </summary>
        internal bool Enabled{get{return enabled;}set{enabled=value;if(!enabled)Clear();}}
        internal DialogueLine Current{get;private set;}
        internal int Revision{get;private set;}
        /// <summary>
        /// Bypasses the catalog and all cooldowns and lasts 7 seconds. Setting lastSpeech still
        /// delays autonomous lines by 45 seconds.
        /// </summary>
        internal void SayGarden(string text,double now){if(!enabled)return;Current=new DialogueLine("garden",text,"normal",new string[0],new string[0]);expiresAt=now+7;lastSpeech=now;Revision++;}
        internal void Update(PetBrain brain,double now){
            // NaN or infinite times are ignored rather than poisoning expiresAt or the cooldowns.
            if(brain==null||!Finite(now))return; Expire(now);
            string state=brain.State,key;bool dragging=brain.IsDragging;
            // The spin line appears at 6.25 seconds of state time and goes at 9.8; the hammer line
            // appears at 3.65 and goes at 7.20.
            if(brain.IsLargeEffect){ key=brain.IsHammerSpin?"spin":"hammer";double trigger=brain.IsHammerSpin?6.25:3.65,end=brain.IsHammerSpin?9.8:7.20;
                // A state change or StateTime going backwards means the effect restarted, so its
                // line may fire again.
                if(previousState!=state||brain.StateTime<previousHammerTime){Clear();hammerHandled=false;landingPending=false;}
                // Clearing the was* flags means that a transit or chase still running when the
                // effect ends is treated as a new start on the next call.
                if(!hammerHandled&&brain.StateTime>=trigger){hammerHandled=true;Trigger(key,now,true);} if(brain.StateTime>=end&&Current!=null&&Current.Key==key)Clear(); previousHammerTime=brain.StateTime;previousState=state;wasDragging=false;wasTransit=false;wasChasing=false;idleHandled=false;peekHandled=false;return;}
            if(previousState=="blood-hammer"||previousState=="blood-hammer-v2"||previousState=="hammer-spin"){ if(Current!=null&&(Current.Key=="hammer"||Current.Key=="spin"))Clear(); } hammerHandled=false;
            // The drag line fires at most once per drag, on the first frame in either drag state.
            // It arms the landing line for after release.
            if(dragging){ if(!wasDragging){dragHandled=false;landingPending=false;} if(!dragHandled&&(state=="drag-struggle"||state=="drag-calm")){dragHandled=true;landingPending=true;Trigger(state,now,false);} }
            else {
                // Waits until the pet has stopped falling and left jump-land. The land line is
                // spoken only if it then idles outside a transit; otherwise it is dropped.
                if(landingPending&&!brain.IsFalling&&state!="jump-land"){landingPending=false;if(state=="idle"&&!brain.IsInTransit)Trigger("land",now,false);}
                if(!brain.Paused){
                    // An else-if chain, so at most one of cross, chase, sleep or wake is tried per
                    // call, in that priority.
                    if(brain.IsInTransit&&!wasTransit)Trigger("cross",now,false);
                    else if(brain.IsChasing&&!wasChasing)Trigger("chase",now,false);
                    else if(brain.IsSleeping&&!IsSleeping(previousState))Trigger("sleep",now,false);
                    else if(IsSleeping(previousState)&&!brain.IsSleeping)Trigger("wake",now,false);
                    bool peek=state=="peek-left"||state=="peek-right";
                    // Fires once per peek when at least 32% of the width is inside the monitor.
                    // With width 100 and X = Left-70, the overlap is 30/100 = 0.30, so it is not
                    // yet shown.
                    if(peek&&!peekHandled&&VisibleFraction(brain)>=.32){peekHandled=true;Trigger("peek",now,false);} if(!peek)peekHandled=false;
                    // Fires once after 18 seconds of uninterrupted idle. Leaving idle re-arms it.
                    if(state=="idle"&&!brain.IsChasing&&!brain.IsInTransit&&!brain.IsEdgeHidden&&!brain.IsFalling&&brain.StateTime>=18&&!idleHandled){idleHandled=true;Trigger("idle",now,false);}
                }
            }
            if(state!="idle")idleHandled=false;
            // These resets also run while paused or dragging, when the peek check above is
            // skipped.
            if(state!="peek-left"&&state!="peek-right")peekHandled=false;
            previousState=state;wasDragging=dragging;wasTransit=brain.IsInTransit;wasChasing=brain.IsChasing;
        }
        internal void Trigger(string key,double now,bool force){
            // Keys are normalized first, so "wave" or "cross-jump" reach their shared entry, and
            // unknown keys do nothing. Expire runs before the checks so an expired line does not
            // block.
            if(!enabled||!Finite(now)||string.IsNullOrEmpty(key))return;key=Normalize(key);DialogueLine[] lines;if(!catalog.TryGetValue(key,out lines))return;Expire(now);
            // Both drag keys share the cooldown group "drag". Drag, land and greeting can
            // interrupt a showing line, except that greeting is refused below when one is visible.
            bool interactive=key=="drag-struggle"||key=="drag-calm";bool interrupt=interactive||key=="land"||key=="greeting";string group=interactive?"drag":key;
            // Cooldown per group: 8 seconds for drag and land, 10 for greeting, and 90 for every
            // other event. Passing force skips every check.
            if(!force){double t;if(lastEvent.TryGetValue(group,out t)&&now-t<(interrupt?(interactive?8:key=="land"?8:10):EventCooldown))return;
                if(!interrupt&&(Current!=null||now-lastSpeech<AutonomousCooldown))return;if(key=="greeting"&&Current!=null)return;if(key=="land"&&now-lastSpeech<1.5)return;}
            // Avoids repeating the last variant. With 3 lines and previous 1, a repeat of 1 moves
            // by 1 or 2, giving 2 or 0, never 1 again.
            int variant=random.Next(lines.Length);int previous;if(lines.Length>1&&lastVariant.TryGetValue(key,out previous)&&variant==previous)variant=(variant+1+random.Next(lines.Length-1))%lines.Length;lastVariant[key]=variant;lastEvent[group]=now;lastSpeech=now;
            Current=lines[variant];expiresAt=now+LineLifetime;Revision++;
        }
        /// <summary>
        /// The choice must index both arrays. The answer replaces the line with no choices, so a
        /// second Respond on it does nothing. It stays 5 seconds.
        /// </summary>
        internal void Respond(int choice,double now){if(!enabled||!Finite(now))return;Expire(now);if(Current==null||choice<0||choice>=Current.Choices.Length||choice>=Current.Answers.Length)return;Current=new DialogueLine(Current.Key,Current.Answers[choice],Current.Tone,new string[0],new string[0]);expiresAt=now+AnswerLifetime;lastSpeech=now;Revision++;}
        /// <summary>
        /// Only extends, never shortens: the line lasts at least 2 seconds past now.
        /// </summary>
        internal void KeepAlive(double now){if(enabled&&Current!=null&&Finite(now))expiresAt=Math.Max(expiresAt,now+2);}
        /// <summary>
        /// Revision changes only when a line is actually removed.
        /// </summary>
        internal void Clear(){if(Current==null)return;Current=null;expiresAt=0;Revision++;}
        private void Expire(double now){if(Current!=null&&now>=expiresAt)Clear();}
        private static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
        private static bool IsSleeping(string state){return state=="sleep"||state=="sleep-prone";}
        /// <summary>
        /// Fraction of the pet's width horizontally inside Bounds, from 0 to 1. The width is
        /// floored at 1 so it never divides by zero.
        /// </summary>
        private static double VisibleFraction(PetBrain brain){double w=Math.Max(1,brain.Width);return Math.Max(0,Math.Min(brain.X+w,(double)brain.Bounds.Right)-Math.Max(brain.X,(double)brain.Bounds.Left))/w;}
        private static string Normalize(string key){switch(key.ToLowerInvariant()){case "wave":case "click":return "greeting";case "cross-walk":case "cross-jump":return "cross";case "peek-left":case "peek-right":return "peek";case "sleep-prone":case "sleep-normal":return "sleep";default:return key.ToLowerInvariant();}}
        /// <summary>
        /// Builds a line with exactly two choices whose answers are paired by position.
        /// </summary>
        private static DialogueLine Line(string key,string text,string tone,string first,string firstAnswer,string second,string secondAnswer){return new DialogueLine(key,text,tone,new string[]{first,second},new string[]{firstAnswer,secondAnswer});}
        private static Dictionary<string,DialogueLine[]> CreateCatalog(){
            Dictionary<string,DialogueLine[]> c=new Dictionary<string,DialogueLine[]>();
            c["spin"]=new DialogueLine[]{
                Line("spin","地板！不许再转了！","normal","是你转晕了","本大爷只是躺下观察一下！","歇一会儿","等星星走了，我就起来。"),
                Line("spin","本大爷……转得太成功了。","normal","还来一圈？","不转了！今天到此为止！","给你满分","哼，算你有眼光……先让我缓缓。"),
                Line("spin","这些星星，谁放上去的！","normal","挺好看的","那也不许它们围着本大爷转！","先躺一会儿","准了！你替我看好血锤。")};
            c["hammer"]=new DialogueLine[]{
                Line("hammer","本大爷开了个新入口！","normal","你赔屏幕","哼，这就给你补上！","还挺威风","那当然！这可是血锤！"),
                Line("hammer","从这边看你，更清楚！","normal","被你吓到了","嘿嘿，本大爷闪亮登场！","快出来吧","急什么，我再看一眼。"),
                Line("hammer","谁说这里不能开门的？","normal","这叫破洞","入口！这是本大爷的入口！","你开心就好","嗯，等会儿我负责补好。")};
            c["drag-struggle"]=new DialogueLine[]{
                Line("drag-struggle","放开！我自己会走！","angry","马上放下","落地要稳！本大爷要面子的！","换个好位置","那我要视野最好的那个！"),
                Line("drag-struggle","谁准你拎本大爷的！","angry","手滑了","少来！你还拎着呢！","带你兜风","先说好，不许乱晃！"),
                Line("drag-struggle","别晃！我的头发！","angry","稳稳的","这还差不多。再稳一点！","快到啦","那就快点，我才没怕！")};
            c["drag-calm"]=new DialogueLine[]{
                Line("drag-calm","既然你要搬，就搬稳点。","normal","交给我","嗯，运输队长暂时归你。","去哪儿","高一点！本大爷要巡视！"),
                Line("drag-calm","本大爷准你载我一程。","normal","坐稳啦","我又不是没见过世面。","收车费哦","找谁收？我可是贵宾！"),
                Line("drag-calm","……这样还挺省腿。","normal","舒服吧","一般般。再走一小段。","要放下吗","急什么，还没到呢。")};
            c["land"]=new DialogueLine[]{
                Line("land","站稳了！刚才只是热身！","normal","落地满分","那当然，本大爷亲自落的。","还来一次","等、等我整理下头发！"),
                Line("land","这块地盘，归我了。","normal","请随意","算你有眼光。","别挡着我","哼，我稍微让你一点。"),
                Line("land","呼……我可没吓到。","normal","我没说呀","那就不许说！","落得很稳","看吧，我早有准备。")};
            c["cross"]=new DialogueLine[]{
                Line("cross","另一块屏幕也归我管！","normal","去巡视吧","等本大爷凯旋！","别跑太远","我认得路，不用操心。"),
                Line("cross","让开，本大爷要换地盘！","normal","一路顺风","等着，我很快就占领它。","那边有什么","去了才知道！跟上！"),
                Line("cross","看好了，这叫跨屏巡逻！","normal","厉害厉害","这点距离，小意思！","小心脚下","我看着呢！你才小心！")};
            c["peek"]=new DialogueLine[]{
                Line("peek","……你没看见我。","whisper","看见啦","不算！我还没藏好！","没看见","……嘿，这次藏得真好。"),
                Line("peek","嘘，我在埋伏。","whisper","埋伏谁呀","还没定。先占个好位置。","我掩护你","不错，准你加入我的队伍。"),
                Line("peek","这里根本没人！","whisper","那谁在说话","屏幕！是屏幕在说话！","好，我走啦","……等等，也不用真走。")};
            c["chase"]=new DialogueLine[]{
                Line("chase","那个小箭头，站住！","normal","来抓我呀","有本事别拐弯！","先歇会儿","我是在观察它的弱点。"),
                Line("chase","我就不信抓不到你！","normal","就在这儿","看见了，不用你提醒！","认输了吗","这是战略休息！"),
                Line("chase","鼠标又想溜？","normal","被发现了","本大爷眼神好得很！","跟我来","先说好，不能骗我绕圈。")};
            c["sleep"]=new DialogueLine[]{
                Line("sleep","我闭会儿眼，你放哨。","whisper","包在我身上","有肉了记得叫我。","你困啦","这是保存实力。懂不懂？"),
                Line("sleep","谁也不许偷我的位置。","whisper","给你留着","嗯，算你可靠。","就睡一会儿","多久由本大爷决定……"),
                Line("sleep","……我只眯一下。","whisper","好好休息","唔，声音小点……","要盖被子吗","不用。……有的话也行。")};
            c["wake"]=new DialogueLine[]{
                Line("wake","我醒了！肉呢？","normal","还没准备","什么？你刚才都在干嘛！","先伸个懒腰","好主意。吃饭也得热身。"),
                Line("wake","刚才没人趁机作乱吧？","normal","一切正常","有我坐镇就是稳。","你睡好久","胡说，我一直保持警戒！"),
                Line("wake","本大爷满血归来！","normal","精神不错","现在谁敢跟我比气势！","头发翘了","这是威严。别碰！")};
            c["idle"]=new DialogueLine[]{
                Line("idle","你是不是把我忘了？","normal","我在忙","那你忙，本大爷巡视一下。","陪你一会儿","哼，那就多陪一会儿。"),
                Line("idle","本大爷今天表现如何？","normal","很有气势","眼光不错！再说一遍。","有点吵哦","……那我小点声。就一点。"),
                Line("idle","这儿缺点乐子。","normal","去逛逛吧","准了，我替你看看地盘。","安静待会儿","行吧。无聊了可别怪我。")};
            c["greeting"]=new DialogueLine[]{
                Line("greeting","叫本大爷有何贵干？","normal","打个招呼","哼，招呼收到了。","来陪我吧","行，就陪你一小会儿。"),
                Line("greeting","哦，你在这儿啊。","normal","一直都在","我当然知道！","想我了吗","只是刚好路过这里！"),
                Line("greeting","本大爷来检查你的进度！","normal","还在努力","那继续，我看好你一点点。","已经搞定","不错！有我一半的风范。")};
            return c;
        }
    }
}
