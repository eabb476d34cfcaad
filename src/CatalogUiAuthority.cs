/*
 * Implements IGardenAuthority entirely in memory. The constructor builds a GardenState with a
 * level-gated seed catalog and a shop. Send applies buy, gift, plant and fertilize requests to
 * that state and returns a deep copy. A call with a null body changes nothing and only returns a
 * snapshot. After each applied request, seed stock in the shop is resynced from the catalog's seed
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace PowerDesktop
{
    internal sealed class CatalogUiAuthority:IGardenAuthority
    {
        /// <summary>
        /// Path and Seed keep the last request's path and item id between calls. Seed is what the
        /// buy, plant and fertilize branches look up.
        /// </summary>
        internal GardenState State;internal string Path,Seed;public string AccountId{get{return State.AccountId;}}
        internal CatalogUiAuthority()
        {
            State=new GardenState{Schema=3,AccountId=Guid.NewGuid().ToString(),ServerUtcMs=1800000000000,Wallet=200,Level=3,Experience=1000,NextLevelExperience=2080,PlotLimit=7,NextPlotLevel=5,NextPlotLimit=8};
            // These are parallel arrays indexed by species. For example, index 4 gives level 4,
            // seed price 18 and ExpGain 10+(4-1)*5=25.
            var levels=new[]{1,2,3,3,4,4,5,5,6,6,7,7,8,8,9};var prices=new[]{3,8,10,10,18,18,35,35,55,55,80,80,110,110,180};
            // This needs at least 15 entries in GardenArt.Species. Only species at level 3 or
            // below start unlocked, and only index 2 starts with seeds (2).
            for(int i=0;i<15;i++)State.Catalog.Add(new GardenSeed{Id=i+1,Species=GardenArt.Species[i],Name=GardenArt.Name(GardenArt.Species[i]),SeedItemId=GardenArt.Species[i]+"_seed",Level=levels[i],SeedPrice=prices[i],Price=30,ExpGain=10+(levels[i]-1)*5,GrowthSeconds=13500,Seeds=i==2?2:0,Unlocked=levels[i]<=3});
            // Seed shop ids are offset by 3, so the three fertilizers inserted at the front can
            // take ids 1 to 3.
            State.Shop.AddRange(State.Catalog.Select(p=>new GardenShopItem{Id=p.Id+3,ItemId=p.SeedItemId,Kind="seed",Name=p.Name+"种子",Species=p.Species,Level=p.Level,Price=p.SeedPrice,Stock=p.Seeds,Unlocked=p.Unlocked,Description="种植消耗 1 粒种子"}));State.Shop.InsertRange(0,new[]{new GardenShopItem{Id=1,ItemId="fertilizer_basic",Kind="fertilizer",Name="普通肥料",Level=1,Price=20,ReduceSeconds=1200,Unlocked=true,Description="减少生长时间20分钟"},new GardenShopItem{Id=2,ItemId="fertilizer_medium",Kind="fertilizer",Name="中级肥料",Level=1,Price=50,ReduceSeconds=3000,Unlocked=true,Description="减少生长时间50分钟"},new GardenShopItem{Id=3,ItemId="fertilizer_advanced",Kind="fertilizer",Name="高级肥料",Level=1,Price=100,ReduceSeconds=6000,Unlocked=true,Description="减少生长时间100分钟"}});
        }
        public Task<GardenReply> Send(string path,object body)
        {
            string created=null;
            if(body!=null)
            {
                Path=path;
                var json=new JavaScriptSerializer();
                // Round-tripping through JSON lets anonymous request objects be read as a
                // dictionary.
                var data=json.Deserialize<Dictionary<string,object>>(json.Serialize(body));
                if(data.ContainsKey("seedItemId"))Seed=(string)data["seedItemId"];
                // When both keys are present, itemId wins over seedItemId.
                if(data.ContainsKey("itemId"))Seed=(string)data["itemId"];
                // First throws if no shop item matches. The wallet drops by Price*quantity. The
                // Stock change is overwritten for seeds by the resync below.
                if(path=="/shop/buy"){var product=State.Shop.First(p=>p.ItemId==Seed);int quantity=Convert.ToInt32(data["quantity"]);product.Stock+=quantity;State.Wallet-=product.Price*quantity;var seed=State.Catalog.FirstOrDefault(p=>p.SeedItemId==Seed);if(seed!=null)seed.Seeds+=quantity;}
                // A gift consumes a catalog seed if one matches. Otherwise it consumes a crop,
                // which is marked "eaten" when its quantity reaches zero.
                if(path=="/gift"){State.GiftRemaining--;string key=Convert.ToString(data["itemId"]);var seed=State.Catalog.FirstOrDefault(x=>x.SeedItemId==key);if(seed!=null)seed.Seeds--;else{var item=State.Items.First(x=>x.Id==key);item.Quantity--;if(item.Quantity==0)item.Status="eaten";}}
                // Stage end times are cumulative seconds and finish at 13500, which matches
                // GrowthSeconds.
                if(path=="/plant"){var seed=State.Catalog.First(s=>s.SeedItemId==Seed);seed.Seeds--;created=Guid.NewGuid().ToString("N");State.Items.Add(new GardenItem{Id=created,Proof=Guid.NewGuid().ToString("N"),Species=seed.Species,Name=seed.Name,Status="planted",Owner="self",GrowthSeconds=13500,Value=30,PlantedUtcMs=State.ServerUtcMs,CareUtcMs=State.ServerUtcMs,Stages=new List<GardenStageTime>{new GardenStageTime{Stage=1,EndSeconds=300},new GardenStageTime{Stage=2,EndSeconds=900},new GardenStageTime{Stage=3,EndSeconds=2700},new GardenStageTime{Stage=4,EndSeconds=6300},new GardenStageTime{Stage=5,EndSeconds=13500}}});}
                // The crop id is the third split segment: "/crops/abc/care" splits into "",
                // "crops", "abc", "care". A basic fertilizer's 1200 s becomes a bonus of 1,200,000
                // ms.
                if(path.EndsWith("/care")&&Convert.ToString(data["action"])=="fertilize"){var p=State.Shop.First(x=>x.ItemId==Seed);p.Stock--;var item=State.Items.First(x=>x.Id==path.Split('/')[2]);item.GrowthBonusMs+=p.ReduceSeconds*1000L;item.History.Add(new GardenCareRecord{Action="fertilize",Text="使用 "+p.Name,UtcMs=State.ServerUtcMs});}
                // This keeps shop seed stock equal to catalog seed counts.
                foreach(var product in State.Shop.Where(p=>p.Kind=="seed"))product.Stock=State.Catalog.First(p=>p.SeedItemId==product.ItemId).Seeds;
                State.Revision++;
            }
            // The serialized copy stops callers from mutating State. CropId is set only by a plant
            // request.
            var clone=new JavaScriptSerializer().Deserialize<GardenState>(new JavaScriptSerializer().Serialize(State));return Task.FromResult(new GardenReply{State=clone,CropId=created,Message="操作已确认。"});
        }
    }
}
