/*
 * Confirmation dialog that decodes a base64 image and previews it scaled to fit, with the
 * recipient shown above. It reports OK only from the send button; Cancel or Escape give Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PowerDesktop
{
    sealed class MailImageConfirm : PowerWindow
    {
        /// <summary>
        /// PictureBox does not dispose its Image, so the dialog releases this bitmap in Dispose.
        /// </summary>
        readonly Bitmap image;
        internal MailImageConfirm(MailImage media, string recipient)
        {
            Text = "帕瓦 · 确认发送图片"; ClientSize = new Size(520, 430);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            TopMost = true;
            // Decoding happens in the constructor, so malformed base64 throws before the dialog
            // can be shown.
            image = MessengerMedia.Decode(Convert.FromBase64String(
                media.dataBase64));
            var who = new Label{Name="recipient", Text="发送给："+recipient,
                AutoEllipsis=true, Bounds=new Rectangle(16,48,488,26)};
            var preview = new PictureBox{Name="preview", Image=image,
                SizeMode=PictureBoxSizeMode.Zoom,
                Bounds=new Rectangle(16,82,488,282)};
            var cancel = new PowerButton{Name="cancelImage", Text="取消",
                Bounds=new Rectangle(296,382,96,32),
                DialogResult=DialogResult.Cancel};
            var send = new PowerButton{Name="sendImage", Text="发送图片",
                Bounds=new Rectangle(404,382,100,32)};
            // Disabling first stops a second click from firing before Close takes effect.
            send.Click += delegate { send.Enabled = false;
                DialogResult = DialogResult.OK; Close(); };
            Controls.AddRange(new Control[]{who, preview, cancel, send});
            CancelButton = cancel; PowerTheme.Style(this);
            // Focus starts on Cancel, so pressing Enter at once does not send the image.
            Shown += delegate { cancel.Focus(); };
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) image.Dispose();
            base.Dispose(disposing);
        }
    }
}
