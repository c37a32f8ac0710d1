/*
 * Windows Forms demo that works with two drawing formats: GDI+ drawing recorded through
 * Meta.MetaForm into enhanced metafiles, and DXF drawings built entity by entity through
 * DXF.DXFExport and written with SaveToFile. The field mf1 is shared state. The first Paint event
 * creates it and records the demo picture. The Form-to-EMF and Form-to-DXF handlers then save or
 * split that same recording, and they do nothing while mf1 is still null. Create demo EMF replaces
 * mf1 with a file-bound instance, while the other demo handlers build their own MetaForm or
 * DXFExport locally and return early when a dialog is cancelled or gives an empty file name.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace MetafileApp
{
	public class DemoForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnFormToEmf;
		private System.Windows.Forms.Button btnDemoEmf;
		private System.Windows.Forms.Button btnEmfToDXF;
		private System.Windows.Forms.Button btnFormToDXF;
		private System.Windows.Forms.SaveFileDialog dlgSave;
		private System.Windows.Forms.Button btnDemoDXF;
		private System.Windows.Forms.SaveFileDialog dlgSaveDXF;
		/// <summary>
		/// Its CheckedChanged handler switches the static DXF.DXFExport.autoCADVer: checked selects
		/// Version14, unchecked selects Version13.
		/// </summary>
		private System.Windows.Forms.CheckBox cbAutoCADVer;
        private MainMenu mMenu;
		private MenuItem menuFile;
		private MenuItem menuAbout;
		private MenuItem menuAboutDXFExporter;
		private MenuItem menuFormToEmf;
		private MenuItem menuFormToDXF;
		private MenuItem menuEmfToDXF;
		private MenuItem menuDemoDXF;
		private MenuItem menuSeparator;
		private MenuItem menuExit;
        private MenuItem menuDemoEmf;
        private OpenFileDialog dlgOpenEmf;
		private Button btnDemo1Emf;
		private Button btnDemo2Emf;
		private Button btnDimensionDemo;
		internal Button btn3DDemo;

        /// <summary>
        /// The recording shared by DemoForm_Paint, Draw_Demo, btnDemoEmf_Click and the two
        /// form-export handlers. Null means nothing has been recorded yet, and btnFormToEmf_Click
        /// and btnFormToDXF_Click return at once in that case.
        /// </summary>
        public Meta.MetaForm mf1=null;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Thirteen control points, one start point plus four cubic segments of three points each
        /// (1 + 4×3 = 13). Only btnDemoDXF_Click uses them, for block "4", where each Y is negated.
        /// </summary>
        private Point[] arrBezier = new Point[]
	             {new Point(200, 230), new Point(190, 310), new Point(280, 330), 
		         new Point(310, 310), new Point(340, 290), 
		         new Point(390, 270), new Point(355, 225), 
		         new Point(330, 240), new Point(305, 255), 
		         new Point(415, 255), new Point(440, 240), 
		         new Point(480, 220), new Point(430, 200)};

        public DemoForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer adds components that need a container, so
            // the check avoids a NullReferenceException.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.btnDemoEmf = new System.Windows.Forms.Button();
			this.btnFormToEmf = new System.Windows.Forms.Button();
			this.btnEmfToDXF = new System.Windows.Forms.Button();
			this.btnFormToDXF = new System.Windows.Forms.Button();
			this.dlgSave = new System.Windows.Forms.SaveFileDialog();
			this.btnDemoDXF = new System.Windows.Forms.Button();
			this.dlgSaveDXF = new System.Windows.Forms.SaveFileDialog();
			this.cbAutoCADVer = new System.Windows.Forms.CheckBox();
			this.mMenu = new System.Windows.Forms.MainMenu();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuFormToEmf = new System.Windows.Forms.MenuItem();
			this.menuFormToDXF = new System.Windows.Forms.MenuItem();
			this.menuEmfToDXF = new System.Windows.Forms.MenuItem();
			this.menuDemoDXF = new System.Windows.Forms.MenuItem();
			this.menuDemoEmf = new System.Windows.Forms.MenuItem();
			this.menuSeparator = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.menuAboutDXFExporter = new System.Windows.Forms.MenuItem();
			this.dlgOpenEmf = new System.Windows.Forms.OpenFileDialog();
			this.btnDemo1Emf = new System.Windows.Forms.Button();
			this.btnDemo2Emf = new System.Windows.Forms.Button();
			this.btnDimensionDemo = new System.Windows.Forms.Button();
			this.btn3DDemo = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnDemoEmf
			// 
			this.btnDemoEmf.Location = new System.Drawing.Point(8, 144);
			this.btnDemoEmf.Name = "btnDemoEmf";
			this.btnDemoEmf.Size = new System.Drawing.Size(184, 24);
			this.btnDemoEmf.TabIndex = 0;
			this.btnDemoEmf.Text = "Create demo EMF";
			this.btnDemoEmf.Click += new System.EventHandler(this.btnDemoEmf_Click);
			// 
			// btnFormToEmf
			// 
			this.btnFormToEmf.Location = new System.Drawing.Point(8, 16);
			this.btnFormToEmf.Name = "btnFormToEmf";
			this.btnFormToEmf.Size = new System.Drawing.Size(184, 24);
			this.btnFormToEmf.TabIndex = 3;
			this.btnFormToEmf.Text = "Form To Emf ...";
			this.btnFormToEmf.Click += new System.EventHandler(this.btnFormToEmf_Click);
			// 
			// btnEmfToDXF
			// 
			this.btnEmfToDXF.Location = new System.Drawing.Point(8, 80);
			this.btnEmfToDXF.Name = "btnEmfToDXF";
			this.btnEmfToDXF.Size = new System.Drawing.Size(184, 23);
			this.btnEmfToDXF.TabIndex = 4;
			this.btnEmfToDXF.Text = "EMF convert To DXF(from Hdd)...";
			this.btnEmfToDXF.Click += new System.EventHandler(this.btnEmfToDXF_Click);
			// 
			// btnFormToDXF
			// 
			this.btnFormToDXF.Location = new System.Drawing.Point(8, 48);
			this.btnFormToDXF.Name = "btnFormToDXF";
			this.btnFormToDXF.Size = new System.Drawing.Size(184, 24);
			this.btnFormToDXF.TabIndex = 5;
			this.btnFormToDXF.Text = "Form To DXF...";
			this.btnFormToDXF.Click += new System.EventHandler(this.btnFormToDXF_Click);
			// 
			// dlgSave
			// 
			this.dlgSave.Filter = "*.emf|*.emf|*.wmf|*.wmf";
			// 
			// btnDemoDXF
			// 
			this.btnDemoDXF.Location = new System.Drawing.Point(8, 112);
			this.btnDemoDXF.Name = "btnDemoDXF";
			this.btnDemoDXF.Size = new System.Drawing.Size(184, 24);
			this.btnDemoDXF.TabIndex = 6;
			this.btnDemoDXF.Text = "Make DXF directly...";
			this.btnDemoDXF.Click += new System.EventHandler(this.btnDemoDXF_Click);
			// 
			// dlgSaveDXF
			// 
			this.dlgSaveDXF.DefaultExt = "*.dxf";
			this.dlgSaveDXF.Filter = "DXF Files(*.dxf)|*.dxf";
			// 
			// cbAutoCADVer
			// 
			this.cbAutoCADVer.Location = new System.Drawing.Point(8, 176);
			this.cbAutoCADVer.Name = "cbAutoCADVer";
			this.cbAutoCADVer.Size = new System.Drawing.Size(168, 24);
			this.cbAutoCADVer.TabIndex = 7;
			this.cbAutoCADVer.Text = "AutoCAD DXF Version R14";
			this.cbAutoCADVer.CheckedChanged += new System.EventHandler(this.cbAutoCADVer_CheckedChanged);
			// 
			// mMenu
			// 
			this.mMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.menuFile,
																				  this.menuAbout});
			// 
			// menuFile
			// 
			this.menuFile.Index = 0;
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuFormToEmf,
																					  this.menuFormToDXF,
																					  this.menuEmfToDXF,
																					  this.menuDemoDXF,
																					  this.menuDemoEmf,
																					  this.menuSeparator,
																					  this.menuExit});
			this.menuFile.Text = "&File";
			// 
			// menuFormToEmf
			// 
			this.menuFormToEmf.Index = 0;
			this.menuFormToEmf.Text = "&Form paitto Emf...";
			this.menuFormToEmf.Click += new System.EventHandler(this.btnFormToEmf_Click);
			// 
			// menuFormToDXF
			// 
			this.menuFormToDXF.Index = 1;
			this.menuFormToDXF.Text = "&Form paintto DXF...";
			this.menuFormToDXF.Click += new System.EventHandler(this.btnFormToDXF_Click);
			// 
			// menuEmfToDXF
			// 
			this.menuEmfToDXF.Index = 2;
			this.menuEmfToDXF.Text = "&Emf convert to DXF...";
			this.menuEmfToDXF.Click += new System.EventHandler(this.btnEmfToDXF_Click);
			// 
			// menuDemoDXF
			// 
			this.menuDemoDXF.Index = 3;
			this.menuDemoDXF.Text = "&Make DXF dirctly...";
			this.menuDemoDXF.Click += new System.EventHandler(this.btnDemoDXF_Click);
			// 
			// menuDemoEmf
			// 
			this.menuDemoEmf.Index = 4;
			this.menuDemoEmf.Text = "&Create demo Emf...";
			this.menuDemoEmf.Click += new System.EventHandler(this.btnDemoEmf_Click);
			// 
			// menuSeparator
			// 
			this.menuSeparator.Index = 5;
			this.menuSeparator.Text = "-";
			// 
			// menuExit
			// 
			this.menuExit.Index = 6;
			this.menuExit.Text = "&Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuAbout
			// 
			this.menuAbout.Index = 1;
			this.menuAbout.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuAboutDXFExporter});
			this.menuAbout.Text = "&About";
			// 
			// menuAboutDXFExporter
			// 
			this.menuAboutDXFExporter.Index = 0;
			this.menuAboutDXFExporter.Text = "&About DXF Exporter...";
			this.menuAboutDXFExporter.Click += new System.EventHandler(this.menuAboutDXFExporter_Click);
			// 
			// dlgOpenEmf
			// 
			this.dlgOpenEmf.DefaultExt = "*.emf";
			this.dlgOpenEmf.Filter = "File Emf|*.emf";
			// 
			// btnDemo1Emf
			// 
			this.btnDemo1Emf.Location = new System.Drawing.Point(8, 208);
			this.btnDemo1Emf.Name = "btnDemo1Emf";
			this.btnDemo1Emf.Size = new System.Drawing.Size(184, 23);
			this.btnDemo1Emf.TabIndex = 8;
			this.btnDemo1Emf.Text = "Create demo1 EMF(GraphicsPath)";
			this.btnDemo1Emf.Click += new System.EventHandler(this.btnDemo1Emf_Click);
			// 
			// btnDemo2Emf
			// 
			this.btnDemo2Emf.Location = new System.Drawing.Point(8, 240);
			this.btnDemo2Emf.Name = "btnDemo2Emf";
			this.btnDemo2Emf.Size = new System.Drawing.Size(184, 23);
			this.btnDemo2Emf.TabIndex = 9;
			this.btnDemo2Emf.Text = "Create demo2 EMF(GraphicsPath)";
			this.btnDemo2Emf.Click += new System.EventHandler(this.btnDemo2Emf_Click);
			// 
			// btnDimensionDemo
			// 
			this.btnDimensionDemo.Location = new System.Drawing.Point(8, 312);
			this.btnDimensionDemo.Name = "btnDimensionDemo";
			this.btnDimensionDemo.Size = new System.Drawing.Size(184, 23);
			this.btnDimensionDemo.TabIndex = 10;
			this.btnDimensionDemo.Text = "Create dimension demo ";
			this.btnDimensionDemo.Click += new System.EventHandler(this.btnDimensionDemo_Click);
			// 
			// btn3DDemo
			// 
			this.btn3DDemo.Location = new System.Drawing.Point(8, 272);
			this.btn3DDemo.Name = "btn3DDemo";
			this.btn3DDemo.Size = new System.Drawing.Size(184, 23);
			this.btn3DDemo.TabIndex = 17;
			this.btn3DDemo.Text = "Create 3D demo";
			this.btn3DDemo.Click += new System.EventHandler(this.btn3DDemo_Click);
			// 
			// DemoForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(520, 350);
			this.Controls.Add(this.btn3DDemo);
			this.Controls.Add(this.btnDimensionDemo);
			this.Controls.Add(this.btnDemo2Emf);
			this.Controls.Add(this.btnDemo1Emf);
			this.Controls.Add(this.cbAutoCADVer);
			this.Controls.Add(this.btnDemoDXF);
			this.Controls.Add(this.btnFormToDXF);
			this.Controls.Add(this.btnEmfToDXF);
			this.Controls.Add(this.btnFormToEmf);
			this.Controls.Add(this.btnDemoEmf);
			this.Menu = this.mMenu;
			this.Name = "DemoForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "DXF Export C# Demo";
			this.Load += new System.EventHandler(this.DemoForm_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.DemoForm_Paint);
			this.ResumeLayout(false);

		}

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() 
        {
            // Application.Run blocks on the message loop until the form is closed.
            Application.Run(new DemoForm());
        }

        /// <summary>
        /// Replaces mf1 with a MetaForm bound to the chosen file, with 500 by 500 size arguments,
        /// and records the demo scene into it. After this, mf1 points to the new instance, so
        /// Form-to-EMF and Form-to-DXF act on it rather than on the one created at Paint time.
        /// </summary>
        private void btnDemoEmf_Click(object sender, System.EventArgs e)
        {
			if (dlgSave.ShowDialog()!=DialogResult.OK)
				return;
			// A dialog that returns OK with an empty name is treated like a cancel.
			if (dlgSave.FileName=="")
				return;
			mf1 =new Meta.MetaForm(dlgSave.FileName, this ,500, 500,EmfType.EmfPlusDual,false);
			// Draw_Demo draws through mf1.mfGraph, so mf1 must be assigned before the call.
			Draw_Demo();
			mf1.mfGraph.Dispose();
			mf1.Free();
        }

        private void btnFormToEmf_Click(object sender, System.EventArgs e)
        {
			// Nothing can be saved until the first Paint or Create demo EMF has set mf1.
			if (mf1==null)
				return;	
			if (dlgSave.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSave.FileName=="")
				return;
			// The dialog filter offers .emf and .wmf, and the chosen name is passed to
			// SaveFromStream unchanged.
			mf1.SaveFromStream(dlgSave.FileName);
        }

        private void btnEmfToDXF_Click(object sender, System.EventArgs e)
        {
			if (dlgOpenEmf.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgOpenEmf.FileName=="")
				return;
			// Uses the static Splitting overload, which takes an EMF file name and this window's
			// handle, so it does not need mf1.
			Meta.MetaForm.Splitting(dlgOpenEmf.FileName,this.Handle,false);
        }

        /// <summary>
        /// Recording happens only once. The first Paint with mf1 still null creates a form-bound
        /// MetaForm and draws the scene into it. Every later Paint returns without drawing, and so
        /// does the first Paint if a demo button has already set mf1. e.Graphics is never used.
        /// </summary>
        private void DemoForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
			if (mf1==null)
				mf1=new Meta.MetaForm(this,EmfType.EmfPlusDual,true);
			else
				return;		
			Draw_Demo();
        }

        private void btnFormToDXF_Click(object sender, System.EventArgs e)
        {
			if (mf1==null)
				return;	
			if (dlgSaveDXF.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSaveDXF.FileName=="")
				return;
			// The instance Splitting overload gets the handle, the target DXF name and
			// ClientRectangle. It differs from the static overload used for EMF files.
			mf1.Splitting(this.Handle,dlgSaveDXF.FileName,ClientRectangle);
        }

        /// <summary>
        /// Draws a fixed test scene into mf1.mfGraph: text, outlined and filled rectangles, hatched
        /// fills, ellipses, dashed outlines, arcs, a zigzag polyline, a hatched triangle and a
        /// Bézier chain. It then disposes mfGraph, so nothing more can be drawn through that
        /// Graphics afterwards.
        /// </summary>
        private void Draw_Demo()
        {
	        // HighQuality turns on anti-aliasing for the lines and curves recorded after this
	        // point.
	        mf1.mfGraph.SmoothingMode=SmoothingMode.HighQuality;
			mf1.mfGraph.DrawString("DXFExport C# Demo",new Font("Times new Roman",25,FontStyle.Underline),Brushes.Green,200,30);
			mf1.mfGraph.DrawString("This is ASCII string",new Font("Times new Roman",15),Brushes.Red,210,10);
			mf1.mfGraph.DrawRectangle(new Pen(Color.Red,1),200,70,50,50);
			mf1.mfGraph.FillRectangle(Brushes.Yellow,220,75,25,25);
			mf1.mfGraph.DrawLine(new Pen(Color.Blue,1),180,90,260,90);
			// The hatch background takes the form's BackColor.
			Brush h=new HatchBrush(HatchStyle.ForwardDiagonal,Color.Green,this.BackColor);
			mf1.mfGraph.FillRectangle(h,270,70,60,60);
			h=new HatchBrush(HatchStyle.ForwardDiagonal,Color.Green,this.BackColor);
			mf1.mfGraph.FillEllipse(h,350,75,40,25);
			mf1.mfGraph.DrawEllipse(Pens.Black,350,75,40,25);
			mf1.mfGraph.DrawEllipse(Pens.Black,350,75,40,25);
			mf1.mfGraph.FillEllipse(Brushes.White,400,75,25,40);
			mf1.mfGraph.DrawEllipse(Pens.Black,400,75,25,40);
			// One pen is reused. It is DashDot for the ellipse here, then switched to Dash for the
			// rectangle below, because each Draw call uses the style the pen has at that moment.
			Pen pen=new Pen(Brushes.Blue,1);
			pen.DashStyle=DashStyle.DashDot;
			mf1.mfGraph.DrawEllipse(pen,435,75,25,50);
			h=new HatchBrush(HatchStyle.DiagonalCross,Color.Red,this.BackColor);
			mf1.mfGraph.FillRectangle(h,200,150,50,25);
			pen.DashStyle=DashStyle.Dash;
			mf1.mfGraph.DrawRectangle(pen,200,150,50,25);
			mf1.mfGraph.FillEllipse(Brushes.Yellow,260,150,30,30);
			mf1.mfGraph.DrawEllipse(new Pen(Color.Red,1),260,150,30,30);
			// Angles are in degrees, measured clockwise from the x-axis with Y pointing down.
			// Start 30 with sweep 120 spans 30° to 150°, the lower part of the 60 by 60 box at
			// (300,120).
			mf1.mfGraph.DrawArc(new Pen(Color.Blue,1), 300, 120, 60, 60, 30, 120);
			mf1.mfGraph.DrawArc(new Pen(Color.Blue,1), 370, 120, 30, 60, 30, 120);
			mf1.mfGraph.DrawString("PolyLine",new Font("Times new Roman",8),Brushes.Red,210,225);
			PointF p1=new PointF(200,250);
			PointF p2=new PointF(210,270);
			PointF p3=new PointF(220,250);
			PointF p4=new PointF(230,270);
			PointF p5=new PointF(240,250);
			PointF p6=new PointF(250,270);
			PointF p7=new PointF(260,250);
			// Seven points give six segments that zigzag between y=250 and y=270.
			PointF[] line={p1,p2,p3,p4,p5,p6,p7}; 
			mf1.mfGraph.DrawLines(Pens.Red,line);
			h=new HatchBrush(HatchStyle.DiagonalCross,Color.Maroon,this.BackColor);
			mf1.mfGraph.DrawString("PolyLine Hatch",new Font("Times new Roman",8),Brushes.Red,275,215);
			mf1.mfGraph.FillPolygon(h,new PointF[] {new Point(280,270),new Point(300,230),new Point(340,270)});
			// DrawBeziers needs 1 + 3n points. Thirteen here gives four cubic segments, and each
			// one ends where the next begins.
			Point[] bezier={new Point(400,230), new Point(420,250), new Point(440,270), 
								 new Point(400,300), new Point(360,290), new Point(410,270),
								 new Point(375,225), new Point(350,240), new Point(325,255),
								 new Point(435,255), new Point(460,240), new Point(500,280),
								 new Point(450,250)};
			mf1.mfGraph.DrawString("PolyBezier",new Font("Times new Roman",8),Brushes.Red,380,215);
			mf1.mfGraph.DrawBeziers(Pens.Blue,bezier);
			mf1.mfGraph.Dispose();
        }

        /// <summary>
        /// Builds a DXF from scratch. It registers line types, defines four blocks between
        /// BeginBlock and EndBlock pairs, adds entities to layer "0", then changes CurrentLayer and
        /// inserts the blocks by name before a single SaveToFile. One DXFData is reused throughout,
        /// with Clear called before most entities. Where Clear is skipped, fields carry over, as
        /// with point.X 70 in the second and third Inserts of block "1".
        /// </summary>
        private void btnDemoDXF_Click(object sender, System.EventArgs e)
        {
			if (dlgSaveDXF.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSaveDXF.FileName!="")
			{
				DXF.DXFExport demo=new DXF.DXFExport();
				DXF.DXFData data=new DXF.DXFData();
				DXF.DXFLayer l;
				int i;
				DXF.DXFPoint point=new DXF.DXFPoint();

				// In DXF line type patterns a positive length is a dash and a negative one is a
				// gap, so _DASH is 5 on and 2 off. The names "_DASHDOT" and "_DASH" appear again
				// below as data.text on a circle and an arc.
				demo.AddLType("_SOLID",new float[] {5f,0f});
				demo.AddLType("_DASH",new float[] {5f,-2f});
				demo.AddLType("_DOT",new float[] {2f,-2f});
				demo.AddLType("_DASHDOT",new float[] {5f,-2f,2f,-2f});
				demo.AddLType("_DASHDOTDOT",new float[] {5f,-2f,2f,-2f,2f,-2f});

				// Block "1" is a 10 by 3 rectangle from (0,-3) to (10,0) with a "Block" label
				// inside. It is inserted below three times, at scales 3, 5 and 10.
				demo.BeginBlock("1");
				data.point.X=0f;
				data.point.Y=-3f;
				data.point1.X=10;
				data.point1.Y=0;
				demo.AddRectangle(data);
				data.Clear();
				data.height=1f;
				data.text="Block";
				data.point.X=1f;
				data.point.Y=-2f;
				demo.AddText(data);
				demo.EndBlock();

				demo.BeginBlock("2");
				data.Clear();
				data.color=44;
				data.point.X=0f;
				data.point.Y=0f;
				data.radius=40f;
				demo.AddCircle(data);
				demo.EndBlock();

				demo.BeginBlock("3");
				data.Clear();
				// ColorToDXF converts a System.Drawing.Color into the int stored in data.color,
				// instead of a literal number.
				data.color=DXF.DXFExport.ColorToDXF(Color.Red);
				// For this hatch, count is 1 and points holds one inner list, the triangle
				// (300,-100), (0,-100), (100,0). For the poly-Bézier and polyline below, count is
				// the number of points instead.
				data.count=1;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				point=new DXF.DXFPoint();
				point.X=300;
				point.Y=-100;
				point.Z=0;
				((ArrayList)data.points[0]).Add(point);
				point=new DXF.DXFPoint();
				point.X=0;
				point.Y=-100;
				point.Z=0;
				((ArrayList)data.points[0]).Add(point);
				point=new DXF.DXFPoint();
				point.X=100;
				point.Y=0;
				point.Z=0;
				((ArrayList)data.points[0]).Add(point);
				data.style=4;
				// fOffset is set on the exporter, not on data, so data.Clear does not touch it.
				// btn3DDemo_Click likewise sets it again before each AddHatch.
				demo.fOffset=50;
				demo.AddHatch(data);
				demo.EndBlock();

				// Block "4" copies arrBezier with Y negated so that the screen-oriented curve (Y
				// down) is not mirrored in DXF (Y up). For example, (200,230) becomes (200,-230).
				demo.BeginBlock("4");
				data.Clear();
				data.color=224;
				data.count=this.arrBezier.Length;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				for (i=0;i<data.count;i++)
				{
					point=new DXF.DXFPoint();
					point.X=this.arrBezier[i].X;
					point.Y=-this.arrBezier[i].Y;
					point.Z=0;
					((ArrayList)data.points[0]).Add(point);
				}
				demo.AddPolyBezier(data,0);
				demo.EndBlock();


				// The entities from here on go to layer "0", outside any block.
				demo.SetLayerByString("0");
				data.Clear();
				data.color=135;
				data.thickness=10f;
				data.point.X=10;
				data.point.Y=10;
				data.point1.X=20;
				data.point1.Y=20;
				demo.AddLine(data);
				data.points.Add(new ArrayList());
				// count 7 matches the seven DXFPoints added to the first inner list right after
				// this line.
				data.count=7;
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(200, 149, 0));
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(210, 129, 0));
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(220, 149, 0));
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(230, 129, 0));
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(240, 149, 0));
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(250, 129, 0));
				((ArrayList)data.points[0]).Add(new DXF.DXFPoint(260, 149, 0));
				demo.AddPolyLine(data,0);

				data.Clear();
				data.color=44;
				data.text="_DASHDOT";
				data.thickness=1f;
				data.point.X=12;
				data.point.Y=12;
				data.radius=45;
				demo.AddCircle(data);
				data.Clear();
				data.height=50;
				data.rotation=0;
				data.text="DXF Exporter";
				data.point.X=57;
				data.point.Y=76;
				demo.AddText(data);
				data.Clear();
				data.color=DXF.DXFExport.ColorToDXF(Color.Yellow);
				data.point.X=80;
				data.point.Y=10;
				data.point1.X=120;
				data.point1.Y=30;
				demo.AddRectangle(data);
				data.Clear();
				data.color=DXF.DXFExport.ColorToDXF(Color.Green);
				data.text="_DASH";
				data.thickness=3f;
				data.point.X=100;
				data.point.Y=20;
				data.radius=30;
				// A DXF arc runs counterclockwise from the start angle to the end angle, so -90 to
				// 90 is the right half of the radius-30 circle at (100,20).
				data.startAngle=-90f;
				data.endAngle=90f;
				demo.AddArc(data);
				data.Clear();
				// Assigning a new DXFLayer puts the following Inserts on layer "Blocks". Each
				// Insert names its block through data.text.
				l=new DXF.DXFLayer("Blocks");
				demo.CurrentLayer=l;
				data.thickness=0;
				data.text="1";
				data.point.X=70;
				data.point.Y=-30;
				data.scale.X=3f;
				data.scale.Y=3f;
				// Block "1" is inserted at (70,-30), (70,-40) and (70,-60) with scales 3, 5 and
				// 10, so its 10 by 3 rectangle becomes 30×9, 50×15 and 100×30.
				demo.Insert(data);
				data.text="1";
				data.point.Y=-40;
				data.scale.X=5f;
				data.scale.Y=5f;
				demo.Insert(data);
				data.point.Y=-60;
				data.scale.X=10f;
				data.scale.Y=10f;
				demo.Insert(data);
				data.Clear();
				data.text="2";
				data.point.X=12;
				data.point.Y=80;
				data.scale.X=1f;
				data.scale.Y=1f;
				demo.Insert(data);
				data.Clear();
				l=new DXF.DXFLayer("Hatch");
				demo.CurrentLayer=l;
				data.text="3";
				data.point.X=120;
				data.point.Y=80;
				data.scale.X=1f;
				data.scale.Y=1f;
				demo.Insert(data);
				data.Clear();
				l=new DXF.DXFLayer("Bezier");
				demo.CurrentLayer=l;
				data.text="4";
				data.point.X=0;
				data.point.Y=200;
				data.scale.X=1f;
				data.scale.Y=1f;
				demo.Insert(data);

				// Everything collected above (line types, blocks, layers and entities) is written
				// to disk by this one call.
				demo.SaveToFile(dlgSaveDXF.FileName);
			}
        }

		private void cbAutoCADVer_CheckedChanged(object sender, System.EventArgs e)
		{
			if ((sender as CheckBox).Checked)
				DXF.DXFExport.autoCADVer=DXF.AutoCADVersion.Version14;
			else
				DXF.DXFExport.autoCADVer=DXF.AutoCADVersion.Version13;
		}

		private void menuAboutDXFExporter_Click(object sender, System.EventArgs e)
		{
			// (char)13 is a carriage return that splits the message onto two lines.
			MessageBox.Show("DXF Export .NET "+(char)13+
				"www.dxf-exporter.example");
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Records one GraphicsPath per shape into a local MetaForm and leaves mf1 untouched. The
		/// shapes are a line, rectangle, arc, ellipse, polyline, Bézier, Bézier chain, open and
		/// closed cardinal curves, a pie, and an ellipse drawn twice. mfGraph is disposed before
		/// SaveFromStream, because GDI+ completes a metafile recording only when its Graphics is
		/// disposed.
		/// </summary>
		private void btnDemo1Emf_Click(object sender, System.EventArgs e)
		{
			if (dlgSave.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSave.FileName=="")
				return;

			Meta.MetaForm mf=new Meta.MetaForm(this, 
				EmfType.EmfPlusDual,false);
			GraphicsPath gp=new GraphicsPath();
			gp.AddLine(10,20,40,20);
			mf.mfGraph.DrawPath(new Pen(Color.Blue,1),gp);
			gp=new GraphicsPath();
			gp.AddRectangle(new Rectangle(50,20, 20,20));
			mf.mfGraph.DrawPath(new Pen(Color.Red,1),gp);
			gp=new GraphicsPath();
			gp.AddArc(95, 20, 20, 20, 0f, 90f);
			mf.mfGraph.DrawPath(new Pen(Color.Green,1),gp);
			gp=new GraphicsPath();
			gp.AddEllipse(135,20, 20,30);
			mf.mfGraph.DrawPath(new Pen(Color.Maroon,1),gp);
			gp=new GraphicsPath();
			PointF p1=new PointF(200,30);
			PointF p2=new PointF(210,50);
			PointF p3=new PointF(220,30);
			PointF p4=new PointF(230,50);
			PointF p5=new PointF(240,30);
			PointF p6=new PointF(250,50);
			PointF p7=new PointF(260,30);
			PointF[] line={p1,p2,p3,p4,p5,p6,p7}; 
			gp.AddLines(line);
			mf.mfGraph.DrawPath(new Pen(Color.Magenta,1),gp);
			gp=new GraphicsPath();
			// AddBezier takes the start point, two control points and the end point, giving a
			// curve from (10,90) to (30,90) pulled by (15,90) and (10,110).
			gp.AddBezier(10, 90, 15, 90, 10, 110, 30, 90);
			mf.mfGraph.DrawPath(new Pen(Color.Blue,1),gp);
			gp=new GraphicsPath();
			Point[] curve={
							   new Point(60, 90), new Point(65, 110),
							   new Point(75, 120), new Point(60, 140),
							   new Point(50, 130), new Point(68, 120),
							   new Point(70, 95), new Point(80, 115),
							   new Point(75, 125), new Point(80, 120),
							   new Point(85, 110), new Point(90, 140),
							   new Point(75, 95)};
			// Again 13 points: one start point plus four three-point cubic segments.
			gp.AddBeziers(curve);
			mf.mfGraph.DrawPath(new Pen(Color.Red,1),gp);
			gp=new GraphicsPath();
			PointF[] curve1={
							   new Point(95, 90), 
							   new Point(110, 100),
							   new Point(98, 110),
							   new Point(130, 130)};
			// AddCurve fits a cardinal spline through all four points. AddClosedCurve below also
			// joins the last point back to the first.
			gp.AddCurve(curve1);
			mf.mfGraph.DrawPath(new Pen(Color.Green,1),gp);
			gp=new GraphicsPath();
			PointF[] curve2={
							   new Point(145, 90), 
							   new Point(160, 100),
							   new Point(148, 110),
							   new Point(180, 130)};
			gp.AddClosedCurve(curve2);
			mf.mfGraph.DrawPath(new Pen(Color.Maroon,1),gp);
			gp=new GraphicsPath();
			// Pie in the 20 by 30 box at (220,90), starting at 40° and sweeping 240° to 280°. The
			// path includes both radii to the centre.
			gp.AddPie(220, 90, 20, 30,40,240);
			mf.mfGraph.DrawPath(new Pen(Color.Magenta,1),gp);
			gp=new GraphicsPath();
			gp.AddEllipse(10,180, 30,20);
			mf.mfGraph.DrawPath(new Pen(Color.Blue,1),gp);
			// Transform changes gp in place, so the ellipse at x 10..40 is drawn again at x 60..90
			// with a red pen 2 wide.
			Matrix tr=new Matrix();
			tr.Translate(50,0);
			gp.Transform(tr);
			mf.mfGraph.DrawPath(new Pen(Color.Red,2),gp);
			mf.mfGraph.Dispose();
			mf.SaveFromStream(dlgSave.FileName);	
			mf.Free();
		}

		/// <summary>
		/// Groups several shapes into fewer paths, so one pen draws each path. The rectangle and
		/// doubled line share yellow, and the large red third path mixes open and closed figures.
		/// </summary>
		private void btnDemo2Emf_Click(object sender, System.EventArgs e)
		{
			if (dlgSave.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSave.FileName=="")
				return;

			Meta.MetaForm mf=new Meta.MetaForm(this, 
				EmfType.EmfPlusDual,false);
			GraphicsPath gp=new GraphicsPath();
			gp.AddRectangle(new Rectangle(200,70, 50,50));
			mf.mfGraph.DrawPath(new Pen(Color.Green,1),gp);
			gp=new GraphicsPath();
			gp.AddRectangle(new Rectangle(220, 75, 25, 25));
			gp.AddLine(180,90,260,90);
			gp.AddLine(180,90,260,90);
			mf.mfGraph.DrawPath(new Pen(Color.Yellow,1),gp);
			gp=new GraphicsPath();
			gp.AddRectangle(new Rectangle(270, 70, 60, 60));
			gp.AddEllipse(350, 75, 40,25);
			gp.AddEllipse( 400, 75, 25,40);
			gp.AddEllipse( 435, 75, 25,50);
			// StartFigure keeps the arc from being joined to the preceding ellipse. CloseFigure
			// then adds the chord between the arc's ends, and the next arc begins a new figure.
			gp.StartFigure();
			gp.AddArc(300, 120, 60, 60, 30,120);
			gp.CloseFigure();
			gp.AddArc(370, 120, 30, 60, 30,120);
			// Starts a new figure so the zigzag is not joined to the second arc. The CloseFigure
			// after it adds a segment from (260,250) back to (200,250).
			gp.StartFigure();
			PointF p1=new PointF(200,250);
			PointF p2=new PointF(210,270);
			PointF p3=new PointF(220,250);
			PointF p4=new PointF(230,270);
			PointF p5=new PointF(240,250);
			PointF p6=new PointF(250,270);
			PointF p7=new PointF(260,250);
			PointF[] line={p1,p2,p3,p4,p5,p6,p7}; 
			gp.AddLines(line);
			gp.CloseFigure();
			Point[] bezier={new Point(400,230), new Point(420,250), new Point(440,270), 
							   new Point(400,300), new Point(360,290), new Point(410,270),
							   new Point(375,225), new Point(350,240), new Point(325,255),
							   new Point(435,255), new Point(460,240), new Point(500,280),
							   new Point(450,250)};
			gp.AddBeziers(bezier);
			mf.mfGraph.DrawPath(new Pen(Color.Red,2),gp);
			mf.mfGraph.Dispose();
			mf.SaveFromStream(dlgSave.FileName);	
			mf.Free();
		}

		/// <summary>
		/// Draws a 30 by 20 rectangle from (400,10) to (430,30) on layer "Dimensions", then adds
		/// four dimensions with different arrows and sizes, one on each side. The same
		/// DimensionStyle instance is changed and assigned to data.styleObject before each
		/// AddDimension.
		/// </summary>
		private void btnDimensionDemo_Click(object sender, System.EventArgs e)
		{
			if (dlgSaveDXF.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSaveDXF.FileName!="")
			{
				DXF.DimensionStyle style=new DXF.DimensionStyle();
				DXF.DXFExport demo=new DXF.DXFExport();
				DXF.DXFData data=new DXF.DXFData();
				DXF.DXFLayer layer=new DXF.DXFLayer("Dimensions");
				demo.CurrentLayer=layer;
				data.color=255;
				data.point=new DXF.DXFPoint(400,10,0);
				data.point1=new DXF.DXFPoint(430,30,0);
				demo.AddRectangle(data);
				data.Clear();
				style.arrow1=DXF.DimensionArrowType.Dot;
				style.arrow2=DXF.DimensionArrowType.None;
				style.arrowSize=3f;
				style.extLineExt=0.5f;
				style.extLineOffset=0.1f;
				style.textOffset=0.1f;
				style.textHeight=1f;
				data.styleObject=style;
				data.color=74;
				data.text="Text override";
				// point1 and point2 are the right edge's corners (430,10) and (430,30), 20 apart,
				// and point places the dimension at x 440. The other three use the top edge at y
				// 35, the left edge at x 390 and the bottom edge at y 5.
				data.point=new DXF.DXFPoint(440,20,0);
				data.point1=new DXF.DXFPoint(430,10,0);
				data.point2=new DXF.DXFPoint(430,30,0);
				demo.AddDimension(data);
				data.Clear();
				style.arrow1=DXF.DimensionArrowType.Small2;
				style.arrow2=DXF.DimensionArrowType.Architecloc;
				style.arrowSize=1f;
				style.extLineExt=0.1f;
				style.extLineOffset=0.1f;
				style.textOffset=0.1f;
				style.textHeight=0.5f;
				data.styleObject=style;
				data.color=74;
				data.point=new DXF.DXFPoint(410,35,0);
				data.point1=new DXF.DXFPoint(400,30,0);
				data.point2=new DXF.DXFPoint(430,30,0);
				demo.AddDimension(data);
				data.Clear();
				style.arrow1=DXF.DimensionArrowType.Architecloc;
				style.arrow2=DXF.DimensionArrowType.Closed;
				style.arrowSize=5f;
				style.extLineExt=0.5f;
				style.extLineOffset=0.4f;
				style.textOffset=0.4f;
				style.textHeight=2f;
				data.styleObject=style;
				data.color=135;
				data.point=new DXF.DXFPoint(390,20,0);
				data.point1=new DXF.DXFPoint(400,10,0);
				data.point2=new DXF.DXFPoint(400,30,0);
				demo.AddDimension(data);
				data.Clear();
				style.arrow1=DXF.DimensionArrowType.OpenBlanked;
				style.arrow2=DXF.DimensionArrowType.SmallBlanked;
				style.arrowSize=2f;
				style.extLineExt=0.18f;
				style.extLineOffset=0.2f;
				style.textOffset=0.2f;
				style.textHeight=1.5f;
				data.styleObject=style;
				data.color=135;
				data.point=new DXF.DXFPoint(410,5,0);
				data.point1=new DXF.DXFPoint(400,10,0);
				data.point2=new DXF.DXFPoint(430,10,0);
				demo.AddDimension(data);

				demo.SaveToFile(dlgSaveDXF.FileName);
							
			}			
		}

		/// <summary>
		/// Writes three lines of length 100 from the origin along X, Y and Z. It then adds five
		/// hatches over the same triangle (0,0), (100,0), (0,100) that differ in style, color,
		/// fOffset and whether point2 or point3 is set. Each hatch builds points again after Clear.
		/// </summary>
		private void btn3DDemo_Click(object sender, System.EventArgs e)
		{
			if (dlgSaveDXF.ShowDialog()!=DialogResult.OK)
				return;
			if (dlgSaveDXF.FileName!="")
			{
				DXF.DXFExport demo=new DXF.DXFExport();
				DXF.DXFData data=new DXF.DXFData();
				data.Clear();
				data.color=1;
				data.thickness=1f;
				data.point.X=0;
				data.point.Y=0;
				data.point.Z=0;
				data.point1.X=100;
				data.point1.Y=0;
				data.point1.Z=0;
				demo.AddLine(data);
				data.Clear();
				data.color=3;
				data.thickness=1f;
				data.point.X=0;
				data.point.Y=0;
				data.point.Z=0;
				data.point1.X=0;
				data.point1.Y=100;
				data.point1.Z=0;
				demo.AddLine(data);
				data.Clear();
				data.color=5;
				data.thickness=1f;
				data.point.X=0;
				data.point.Y=0;
				data.point.Z=0;
				data.point1.X=0;
				data.point1.Y=0;
				data.point1.Z=100;
				demo.AddLine(data);
				data.Clear();


				data.count=1;
				data.color=5;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				DXF.DXFPoint p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=100;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=100;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				data.style=4;
				// fOffset is set before each of the five hatches: 10, 10, 20, 30 and 40.
				demo.fOffset=10;
				demo.AddHatch(data);
				data.Clear();

				data.count=1;
				data.color=1;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=100;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=100;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				data.style=4;
				p=new DXF.DXFPoint();
				p.X=1;
				p.Y=0;
				p.Z=0;
				// point3 is set only on the second, fourth and fifth hatches, as (1,0,0), (1,0,0)
				// and (0,1,0). point2 (0,0,100) is set only on the third, fourth and fifth.
				data.point3=p;
				demo.fOffset=10;
				demo.AddHatch(data);
				data.Clear();

				data.count=1;
				data.color=74;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=100;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=100;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				data.style=2;
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=100;
				data.point2=p;
				demo.fOffset=20;
				demo.AddHatch(data);
				data.Clear();

				data.count=1;
				data.color=2;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=100;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=100;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				data.style=7;
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=100;
				data.point2=p;
				p=new DXF.DXFPoint();
				p.X=1;
				p.Y=0;
				p.Z=0;
				data.point3=p;
				demo.fOffset=30;
				demo.AddHatch(data);
				data.Clear();

				data.count=1;
				data.color=6;
				data.points=new ArrayList();
				data.points.Add(new ArrayList());
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=100;
				p.Y=0;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=100;
				p.Z=0;
				((ArrayList)data.points[0]).Add(p);
				data.style=6;
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=0;
				p.Z=100;
				data.point2=p;
				p=new DXF.DXFPoint();
				p.X=0;
				p.Y=1;
				p.Z=0;
				data.point3=p;
				demo.fOffset=40;
				demo.AddHatch(data);

				demo.SaveToFile(dlgSaveDXF.FileName);
							
			}			
		}

        private void DemoForm_Load(object sender, System.EventArgs e)
        {
            
        }
    }
}
