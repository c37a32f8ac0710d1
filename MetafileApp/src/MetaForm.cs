/*
 * The metafile helper: records drawing into an EMF (in memory or in a file, optionally shown on a
 * form), saves it, and splits an EMF into DXF entities through DXF.DXFExport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Meta
{
    public class MetaForm
    {
        /// <summary>The recording graphics; disposing it ends the recording.</summary>
        public MetaGraphics mfGraph;

        private byte[] data;
        private readonly string fileName;

        /// <summary>Records into memory, framed by the form's client size.</summary>
        public MetaForm(Form form, EmfType type, bool screen)
            : this(null, form, form.ClientSize.Width, form.ClientSize.Height, type, screen)
        {
        }

        /// <summary>
        /// Records into fileName (written when the recording ends), framed width x height. With
        /// screen, the drawing also shows on the form and stays there when it repaints.
        /// </summary>
        public MetaForm(string fileName, Form form, int width, int height, EmfType type, bool screen)
        {
            this.fileName = fileName;
            List<Action<Graphics>> replay = null;
            if (screen)
            {
                replay = new List<Action<Graphics>>();
                form.Paint += (sender, e) => replay.ForEach(draw => draw(e.Graphics));
            }
            mfGraph = new MetaGraphics(width, height, Dpi(form.Handle), replay, bytes =>
            {
                data = bytes;
                if (this.fileName != null)
                    File.WriteAllBytes(this.fileName, bytes);
                if (screen)
                    form.Invalidate();
            });
        }

        private static float Dpi(IntPtr handle)
        {
            using (Graphics g = Graphics.FromHwnd(handle))
                return g.DpiX;
        }

        /// <summary>The recorded EMF: in memory, or read back from its file once freed.</summary>
        private byte[] Bytes()
        {
            return data ?? (fileName != null && File.Exists(fileName) ? File.ReadAllBytes(fileName) : null);
        }

        /// <summary>Releases the recorded metafile held in memory.</summary>
        public void Free()
        {
            data = null;
        }

        public void SaveFromStream(string fileName)
        {
            byte[] bytes = Bytes();
            if (bytes != null)
                File.WriteAllBytes(fileName, bytes);
        }

        /// <summary>
        /// Writes the recording as a DXF file, keeping what lies within bounds, Y up and in
        /// millimetres at the resolution of the window handle.
        /// </summary>
        public void Splitting(IntPtr handle, string dxfFileName, Rectangle bounds)
        {
            byte[] bytes = Bytes();
            if (bytes != null)
                new EmfToDxf(bytes, bounds, Dpi(handle)).Save(dxfFileName);
        }

        /// <summary>
        /// Converts an EMF file into a DXF file beside it; clip bounds it by the window's client
        /// area, otherwise by the EMF's own bounds.
        /// </summary>
        public static void Splitting(string emfFileName, IntPtr handle, bool clip)
        {
            byte[] bytes = File.ReadAllBytes(emfFileName);
            Rectangle bounds = clip
                ? Control.FromHandle(handle).ClientRectangle
                : Rectangle.FromLTRB(BitConverter.ToInt32(bytes, 8), BitConverter.ToInt32(bytes, 12),
                    BitConverter.ToInt32(bytes, 16), BitConverter.ToInt32(bytes, 20));
            new EmfToDxf(bytes, bounds, Dpi(handle)).Save(Path.ChangeExtension(emfFileName, ".dxf"));
        }
    }
}
