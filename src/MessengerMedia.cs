/*
 * Manages the pictures in a messenger. It loads and caches a fixed set of bundled sticker PNGs.
 * User pictures are size-checked from their header bytes, decoded, scaled to at most 1600 pixels
 * on the long side and re-encoded under 1 MiB. A sticker picker popup and a standalone image
 * viewer are also built here. The sticker cache keeps the originals and hands every caller a
 * clone, so callers dispose what they receive. FromFile runs InputSize before decoding, so bad or
 * huge dimensions are rejected from the header alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Media;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PowerDesktop {
static class MessengerMedia {
    /// <summary>
    /// Ids and Names are parallel arrays: entry i of one matches entry i of the other, so both must
    /// keep the same order and length.
    /// </summary>
    internal static readonly string[] Ids = new[]{"happy","smug","sad","cry","angry","surprised","love","sleep","confused","ok","cheer","heart"};
    internal static readonly string[] Names = new[]{"开心","得意","委屈","大哭","生气","震惊","抱抱","困困","疑惑","收到","加油","比心"};
    static readonly Dictionary<string, Bitmap> stickers = new Dictionary<string, Bitmap>();
    internal static string StickerText(string id){int i=Array.IndexOf(Ids,id); if(i<0) throw new ArgumentException("帕瓦表情不存在。"); return "[帕瓦："+Names[i]+"]";}
    /// <summary>
    /// StickerText runs first only as a guard, so an unknown id throws before any asset path is
    /// built. Each asset is loaded once under the lock.
    /// </summary>
    internal static Bitmap Sticker(string id){ StickerText(id); lock(stickers){ Bitmap found; if(!stickers.TryGetValue(id,out found)){found=new Bitmap(Path.Combine(Program.Root,"assets","power-emoji-"+id+".png")); stickers.Add(id,found);} return (Bitmap)found.Clone(); } }
    /// <summary>
    /// Every asset must be exactly 256x256 with a transparent top-left pixel, otherwise loading
    /// stops at the first bad id.
    /// </summary>
    internal static void Verify(){foreach(string id in Ids)using(Bitmap b=Sticker(id)){if(b.Width!=256||b.Height!=256||b.GetPixel(0,0).A!=0)throw new InvalidDataException("帕瓦表情素材无效："+id);}}
    internal static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Either side above 1600 is rejected, matching the largest output Encode produces. A new
    /// Bitmap is returned so the stream can be closed.
    /// </summary>
    internal static Bitmap Decode(byte[] bytes){using(MemoryStream mem=new MemoryStream(bytes))using(Image important=Image.FromStream(mem,false,true)){if(important.Width>1600||important.Height>1600)throw new InvalidDataException("图片尺寸无效。");return new Bitmap(important);}}
    internal static MailImage Encode(Image source){
        // The pixel product is computed in long so large sides cannot overflow int before the
        // 40,000,000 cap is checked.
        if(source.Width<=0||source.Height<=0||(long)source.Width*source.Height>40000000L)throw new ArgumentException("图片尺寸过大，请缩小后发送。");
        // Example: 3200x1200 gives scale 0.5 and output 1600x600. A 800x600 image keeps its size
        // because scale is capped at 1.0.
        double scale=Math.Min(1.0,1600.0/Math.Max(source.Width,source.Height));int width=Math.Max(1,(int)(source.Width*scale)),height=Math.Max(1,(int)(source.Height*scale));
        using(Bitmap bmp=new Bitmap(width,height)){using(Graphics g=Graphics.FromImage(bmp)){g.Clear(Color.Transparent);g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;g.DrawImage(source,0,0,width,height);}
            // PNG keeps transparency and is used whenever it fits in 1048576 bytes.
            using(MemoryStream png=new MemoryStream()){bmp.Save(png,ImageFormat.Png);if(png.Length<=1048576){byte[]b=png.ToArray();return new MailImage{mimeType="image/png",width=width,height=height,size=b.Length,sha256=Hash(b),dataBase64=Convert.ToBase64String(b)};}}
            // Otherwise JPEG is tried at quality 85, 70, 55, then 35, and the first result within
            // 1 MiB is returned.
            foreach(long q in new[]{85L,70L,55L,35L}){using(MemoryStream jpeg=new MemoryStream()){using(EncoderParameters p=new EncoderParameters(1)){p.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,q);bmp.Save(jpeg,ImageCodecInfo.GetImageEncoders().First(x=>x.MimeType=="image/jpeg"),p);if(jpeg.Length<=1048576){byte[]b=jpeg.ToArray();return new MailImage{mimeType="image/jpeg",width=width,height=height,size=b.Length,sha256=Hash(b),dataBase64=Convert.ToBase64String(b)};}}}}
            throw new ArgumentException("图片压缩后仍过大，请缩小后发送。");}
    }
    static int Big16(byte[] b,int offset){return (b[offset]<<8)+b[offset+1];}
    /// <summary>
    /// A first byte of 128 or more makes the shifted result negative, which the size check then
    /// rejects.
    /// </summary>
    static int Big32(byte[] b,int offset){return (b[offset]<<24)+(b[offset+1]<<16)+(b[offset+2]<<8)+b[offset+3];}
    internal static Size InputSize(byte[] b){int w=0,h=0;
        // PNG stores big-endian width and height at bytes 16 and 20, GIF little-endian 16-bit
        // values at 6 to 9, and BMP signed 32-bit values at 18 and 22, where a negative height
        // marks a top-down bitmap. For JPEG, the loop skips fill bytes, stops at SOS or EOI, skips
        // length-less markers, and reads height then width from a SOF0 to SOF2 segment.
        if(b.Length>=24&&b[0]==137&&b[1]==80&&b[2]==78&&b[3]==71){w=Big32(b,16);h=Big32(b,20);}
        else if(b.Length>=10&&b[0]==71&&b[1]==73&&b[2]==70){w=b[6]+b[7]*256;h=b[8]+b[9]*256;}
        else if(b.Length>=26&&b[0]==66&&b[1]==77){w=BitConverter.ToInt32(b,18);h=BitConverter.ToInt32(b,22);if(h<0&&h!=int.MinValue)h=-h;}
        else if(b.Length>4&&b[0]==255&&b[1]==216){int p=2; while(p+4<=b.Length&&b[p]==255){while(p<b.Length&&b[p]==255)p++;if(p+2>=b.Length)break;int m=b[p++];if(m==218||m==217)break;if(m==1||(m>=208&&m<=215))continue;int l=Big16(b,p);if(l<2||p+l>b.Length)break;if((m==192||m==193||m==194)&&l>=8){h=Big16(b,p+3);w=Big16(b,p+5);break;}p+=l;}}
        // Unknown formats leave w and h at 0 and land here too.
        if(w<1||h<1||w>32768||h>32768||(long)w*h>40000000L)throw new ArgumentException("图片无法读取或尺寸过大，请缩小后发送。");return new Size(w,h);}
    /// <summary>
    /// The length is checked before reading and the byte count again after reading. InputSize is
    /// called only for its exception.
    /// </summary>
    internal static MailImage FromFile(string file){FileInfo info=new FileInfo(file);if(info.Length>20971520L)throw new ArgumentException("请选择 20 MB 以内的图片。");byte[]b=File.ReadAllBytes(file);if(b.Length>20971520)throw new ArgumentException("图片超过 20 MB。");InputSize(b);using(MemoryStream mem=new MemoryStream(b))using(Image important=Image.FromStream(mem,false,true))return Encode(important);}
    internal static ToolStripDropDown Picker(Control anchor,Action<string> selected){
        // picked makes selected run at most once. releaseQueued keeps disposal from being queued
        // twice.
        ToolStripDropDown popup=new ToolStripDropDown{Padding=Padding.Empty};FlowLayoutPanel panel=new FlowLayoutPanel{Width=336,Height=284,Padding=new Padding(4),BackColor=PowerTheme.Paper};bool picked=false,releaseQueued=false;
        // The popup dies with its anchor, and the handler is removed when the popup goes first so
        // the anchor keeps no reference.
        EventHandler ownerDisposed=delegate{popup.Dispose();};anchor.Disposed+=ownerDisposed;
        popup.Disposed+=delegate{anchor.Disposed-=ownerDisposed;};
        // The full-size clone is swapped for a 58x58 thumbnail that is disposed with its button.
        // The popup closes before selected runs.
        for(int i=0;i<Ids.Length;i++){string id=Ids[i];Bitmap source=Sticker(id);Button b=new PowerButton{Width=76,Height=86,Image=source,ImageAlign=ContentAlignment.TopCenter,Text=Names[i],TextAlign=ContentAlignment.BottomCenter,Margin=new Padding(3)};Bitmap thumb=new Bitmap(source,58,58);source.Dispose();b.Image=thumb;b.Disposed+=delegate{thumb.Dispose();};b.Click+=delegate{if(picked||popup.IsDisposed||!popup.Visible)return;picked=true;popup.Close();selected(id);};panel.Controls.Add(b);}
        popup.Items.Add(new ToolStripControlHost(panel){Margin=Padding.Empty,Padding=Padding.Empty,AutoSize=false,Size=panel.Size});
        // Disposal is queued with BeginInvoke so it runs after the Closed handler returns;
        // releaseQueued stops a second close from queuing it again. Mono's Close keeps the popup as
        // the keyboard capture, and a key after disposal would then crash its message loop.
        popup.Closed+=delegate{if(releaseQueued||popup.IsDisposed||popup.Disposing)return;releaseQueued=true;if(Type.GetType("Mono.Runtime")!=null)typeof(ToolStrip).GetProperty("KeyboardActive",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(popup,false,null);popup.BeginInvoke(new Action(popup.Dispose));};
        // The negative y places the popup above the anchor with an 8-pixel gap. If Show throws,
        // the popup is disposed and the exception rethrown.
        try{popup.Show(anchor,new Point(0,-panel.Height-8));return popup;}catch{popup.Dispose();throw;}
    }
    internal static void View(Control owner,Image image){
        Form view=new Form{Text="帕瓦 · 图片",ClientSize=new Size(680,520),MinimumSize=new Size(320,260),StartPosition=FormStartPosition.CenterParent,TopMost=true,BackColor=PowerTheme.Paper};
        // The viewer works on its own copy, so the caller may dispose the original. The copy and
        // form are released when the window closes.
        Bitmap copy=new Bitmap(image);PictureBox box=new PictureBox{Image=copy,SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Fill};view.Controls.Add(box);
        view.FormClosed+=delegate{copy.Dispose();view.Dispose();};view.Show(owner.FindForm());
    }
}
}
