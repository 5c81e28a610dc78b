/*
 * Builds a photo collage from a list of image paths, shows the photos as thumbnails in a scrolling
 * strip, and renders them into one bitmap in one of three layouts: a tile grid, a random
 * binary-split mosaic, or rotated thumbnails scattered at random with an optional drop shadow. The
 * constructor reads the path list from args[1], builds ImageItem thumbnails, then sets the combo
 * boxes. Selecting a kind makes the layout data (MakeMosaicData or MakeRandomData) and calls
 * Redraw, which renders into collagebmp; the Paint handler scales that bitmap onto the canvas.
 * mosaicData and randomData are indexed up to itemCount, so they must be rebuilt whenever that
 * count or the view size changes. On closing with Yes, OutFile writes the collage as a PNG to
 * args[0].
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace FGPhoto2
{
	/// <summary>
	/// Owns all collage state. ListBoxEx reaches back into it through its Parent, to call
	/// NormalizeListBox and Redraw.
	/// </summary>
	public class FGPhoto2 : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.PictureBox pictureBoxCanvas;

		private System.Windows.Forms.Button buttonLeft;
		private System.Windows.Forms.Button buttonRight;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox comboBoxKind;
		private System.Windows.Forms.ComboBox comboBoxAspect;
		private FGPhoto2.ListBoxEx listBoxPhoto;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.NumericUpDown numericUpDownTate;
		private System.Windows.Forms.NumericUpDown numericUpDownYoko;
		private System.Windows.Forms.CheckBox checkBoxSame;
		private System.Windows.Forms.Button buttonDelete;
		private System.Windows.Forms.Button buttonShuffle;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Label label6;
		private FGPhoto2.ColorComboBox comboBoxColor;
		private System.Windows.Forms.Button buttonLayout;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.CheckBox checkBoxShadow;
		private System.Windows.Forms.TrackBar trackBarShadow;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Button buttonExit;
		private System.Windows.Forms.Panel panel4;

		/// <summary>
		/// Taken from args[0]; OutFile saves the PNG to this path.
		/// </summary>
		private string outFileName;

		/// <summary>
		/// Set by the constructor when any listed image fails to load, so Main skips
		/// Application.Run.
		/// </summary>
		public bool bError = false;

		/// <summary>
		/// Current collage, sized by GetViewSize. It is null until the first Redraw, and Paint
		/// draws only the checkerboard until then.
		/// </summary>
		private Bitmap collagebmp = null;
		/// <summary>
		/// Number of 120-pixel thumbnail columns that fit across the list's client width.
		/// </summary>
		private int dspCount = 0;
		/// <summary>
		/// Number of photos the layouts use: the list count, capped at 12 by NormalizeListBox.
		/// </summary>
		private int itemCount = 0;

		/// <summary>
		/// One rectangle per photo in list order, filled by MakeMosaicData and read by SetMosaic.
		/// </summary>
		private Rectangle[] mosaicData = null;
		/// <summary>
		/// One centre point and angle per photo, filled by MakeRandomData and read by SetRandom.
		/// </summary>
		private RandomData[] randomData = null;

		[STAThread]
		static void Main( string[] args )
		{
			// args must hold at least two entries: the output PNG path, then the path-list file.
			FGPhoto2 form = new FGPhoto2( args );
			if ( !form.bError )
				Application.Run( form );
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FGPhoto2));
			this.pictureBoxCanvas = new System.Windows.Forms.PictureBox();
			this.buttonLeft = new System.Windows.Forms.Button();
			this.buttonRight = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.comboBoxKind = new System.Windows.Forms.ComboBox();
			this.comboBoxAspect = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.numericUpDownTate = new System.Windows.Forms.NumericUpDown();
			this.numericUpDownYoko = new System.Windows.Forms.NumericUpDown();
			this.checkBoxSame = new System.Windows.Forms.CheckBox();
			this.buttonDelete = new System.Windows.Forms.Button();
			this.buttonShuffle = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.trackBarShadow = new System.Windows.Forms.TrackBar();
			this.label7 = new System.Windows.Forms.Label();
			this.checkBoxShadow = new System.Windows.Forms.CheckBox();
			this.label6 = new System.Windows.Forms.Label();
			this.buttonLayout = new System.Windows.Forms.Button();
			this.panel3 = new System.Windows.Forms.Panel();
			this.buttonExit = new System.Windows.Forms.Button();
			this.panel4 = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxCanvas)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownTate)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownYoko)).BeginInit();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBarShadow)).BeginInit();
			this.panel3.SuspendLayout();
			this.panel4.SuspendLayout();
			this.SuspendLayout();
			// 
			// pictureBoxCanvas
			// 
			this.pictureBoxCanvas.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) 
            | AnchorStyles.Right)));
			this.pictureBoxCanvas.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pictureBoxCanvas.Location = new System.Drawing.Point(268, 1);
			this.pictureBoxCanvas.Name = "pictureBoxCanvas";
			this.pictureBoxCanvas.Size = new System.Drawing.Size(722, 589);
			this.pictureBoxCanvas.TabIndex = 0;
			this.pictureBoxCanvas.TabStop = false;
			this.pictureBoxCanvas.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBoxCanvas_Paint);
			this.pictureBoxCanvas.SizeChanged += new System.EventHandler(this.pictureBoxCanvas_SizeChanged);
			// 
			// buttonLeft
			// 
			this.buttonLeft.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.buttonLeft.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonLeft.Location = new System.Drawing.Point(134, 591);
			this.buttonLeft.Name = "buttonLeft";
			this.buttonLeft.Size = new System.Drawing.Size(20, 124);
			this.buttonLeft.TabIndex = 2;
			this.buttonLeft.Text = "<";
			this.buttonLeft.UseVisualStyleBackColor = true;
			this.buttonLeft.Click += new System.EventHandler(this.buttonLeft_Click);
			// 
			// buttonRight
			// 
			this.buttonRight.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.buttonRight.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonRight.Location = new System.Drawing.Point(972, 591);
			this.buttonRight.Name = "buttonRight";
			this.buttonRight.Size = new System.Drawing.Size(20, 124);
			this.buttonRight.TabIndex = 3;
			this.buttonRight.Text = ">";
			this.buttonRight.UseVisualStyleBackColor = true;
			this.buttonRight.Click += new System.EventHandler(this.buttonRight_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(13, 17);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(29, 12);
			this.label1.TabIndex = 1;
			this.label1.Text = "種類";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(13, 52);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(41, 12);
			this.label2.TabIndex = 4;
			this.label2.Text = "縦横比";
			// 
			// comboBoxKind
			// 
			this.comboBoxKind.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxKind.FormattingEnabled = true;
			this.comboBoxKind.Items.AddRange(new System.Object[] {
            "タイル（四角形）",
            "モザイク（四角形）",
            "ランダム"});
			this.comboBoxKind.Location = new System.Drawing.Point(79, 14);
			this.comboBoxKind.Name = "comboBoxKind";
			this.comboBoxKind.Size = new System.Drawing.Size(150, 20);
			this.comboBoxKind.TabIndex = 1;
			this.comboBoxKind.SelectedIndexChanged += new System.EventHandler(this.comboBoxKind_SelectedIndexChanged);
			// 
			// comboBoxAspect
			// 
			this.comboBoxAspect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxAspect.FormattingEnabled = true;
			this.comboBoxAspect.Items.AddRange(new System.Object[] {
            "16:9（横）",
            "16:9（縦）",
            "4:3（横）",
            "4:3（縦）"});
			this.comboBoxAspect.Location = new System.Drawing.Point(79, 49);
			this.comboBoxAspect.Name = "comboBoxAspect";
			this.comboBoxAspect.Size = new System.Drawing.Size(150, 20);
			this.comboBoxAspect.TabIndex = 5;
			this.comboBoxAspect.SelectedIndexChanged += new System.EventHandler(this.comboBoxAspect_SelectedIndexChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(7, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(32, 12);
			this.label3.TabIndex = 6;
			this.label3.Text = "タイル";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(72, 9);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(17, 12);
			this.label4.TabIndex = 7;
			this.label4.Text = "縦";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(145, 9);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(37, 12);
			this.label5.TabIndex = 8;
			this.label5.Text = "×　横";
			// 
			// numericUpDownTate
			// 
			this.numericUpDownTate.Location = new System.Drawing.Point(101, 7);
			this.numericUpDownTate.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.numericUpDownTate.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numericUpDownTate.Name = "numericUpDownTate";
			this.numericUpDownTate.Size = new System.Drawing.Size(38, 19);
			this.numericUpDownTate.TabIndex = 9;
			this.numericUpDownTate.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.numericUpDownTate.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
			this.numericUpDownTate.ValueChanged += new System.EventHandler(this.numericUpDownTate_ValueChanged);
			// 
			// numericUpDownYoko
			// 
			this.numericUpDownYoko.Location = new System.Drawing.Point(186, 7);
			this.numericUpDownYoko.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.numericUpDownYoko.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numericUpDownYoko.Name = "numericUpDownYoko";
			this.numericUpDownYoko.Size = new System.Drawing.Size(38, 19);
			this.numericUpDownYoko.TabIndex = 10;
			this.numericUpDownYoko.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.numericUpDownYoko.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
			this.numericUpDownYoko.ValueChanged += new System.EventHandler(this.numericUpDownYoko_ValueChanged);
			// 
			// checkBoxSame
			// 
			this.checkBoxSame.AutoSize = true;
			this.checkBoxSame.Location = new System.Drawing.Point(9, 47);
			this.checkBoxSame.Name = "checkBoxSame";
			this.checkBoxSame.Size = new System.Drawing.Size(214, 16);
			this.checkBoxSame.TabIndex = 11;
			this.checkBoxSame.Text = "写真の数が足りない時に同じ写真を使う";
			this.checkBoxSame.UseVisualStyleBackColor = true;
			this.checkBoxSame.CheckStateChanged += new System.EventHandler(this.checkBoxSame_CheckStateChanged);
			// 
			// buttonDelete
			// 
			this.buttonDelete.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) 
            | AnchorStyles.Right)));
			this.buttonDelete.Location = new System.Drawing.Point(35, 39);
			this.buttonDelete.Name = "buttonDelete";
			this.buttonDelete.Size = new System.Drawing.Size(69, 43);
			this.buttonDelete.TabIndex = 13;
			this.buttonDelete.Text = "削除";
			this.buttonDelete.UseVisualStyleBackColor = true;
			this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
			// 
			// buttonShuffle
			// 
			this.buttonShuffle.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.buttonShuffle.Location = new System.Drawing.Point(65, 441);
			this.buttonShuffle.Name = "buttonShuffle";
			this.buttonShuffle.Size = new System.Drawing.Size(132, 45);
			this.buttonShuffle.TabIndex = 12;
			this.buttonShuffle.Text = "写真を混ぜる";
			this.buttonShuffle.UseVisualStyleBackColor = true;
			this.buttonShuffle.Click += new System.EventHandler(this.buttonShuffle_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.numericUpDownTate);
			this.panel1.Controls.Add(this.label3);
			this.panel1.Controls.Add(this.label4);
			this.panel1.Controls.Add(this.checkBoxSame);
			this.panel1.Controls.Add(this.label5);
			this.panel1.Controls.Add(this.numericUpDownYoko);
			this.panel1.Location = new System.Drawing.Point(6, 84);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(231, 69);
			this.panel1.TabIndex = 14;
			this.panel1.Visible = false;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.trackBarShadow);
			this.panel2.Controls.Add(this.label7);
			this.panel2.Controls.Add(this.checkBoxShadow);
			this.panel2.Controls.Add(this.label6);
			this.panel2.Location = new System.Drawing.Point(6, 76);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(244, 135);
			this.panel2.TabIndex = 15;
			// 
			// trackBarShadow
			// 
			this.trackBarShadow.Location = new System.Drawing.Point(19, 87);
			this.trackBarShadow.Minimum = 1;
			this.trackBarShadow.Name = "trackBarShadow";
			this.trackBarShadow.Size = new System.Drawing.Size(212, 45);
			this.trackBarShadow.TabIndex = 4;
			this.trackBarShadow.Value = 5;
			this.trackBarShadow.Scroll += new System.EventHandler(this.trackBarShadow_Scroll);
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(37, 71);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(39, 12);
			this.label7.TabIndex = 3;
			this.label7.Text = "影の幅";
			// 
			// checkBoxShadow
			// 
			this.checkBoxShadow.AutoSize = true;
			this.checkBoxShadow.Location = new System.Drawing.Point(19, 43);
			this.checkBoxShadow.Name = "checkBoxShadow";
			this.checkBoxShadow.Size = new System.Drawing.Size(192, 16);
			this.checkBoxShadow.TabIndex = 2;
			this.checkBoxShadow.Text = "写真に影を付ける（ドロップシャドー）";
			this.checkBoxShadow.UseVisualStyleBackColor = true;
			this.checkBoxShadow.CheckStateChanged += new System.EventHandler(this.checkBoxShadow_CheckStateChanged);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(7, 15);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(41, 12);
			this.label6.TabIndex = 1;
			this.label6.Text = "背景色";
			// 
			// buttonLayout
			// 
			this.buttonLayout.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.buttonLayout.Location = new System.Drawing.Point(65, 378);
			this.buttonLayout.Name = "buttonLayout";
			this.buttonLayout.Size = new System.Drawing.Size(132, 45);
			this.buttonLayout.TabIndex = 16;
			this.buttonLayout.Text = "レイアウト変更";
			this.buttonLayout.UseVisualStyleBackColor = true;
			this.buttonLayout.Click += new System.EventHandler(this.buttonLayout_Click);
			// 
			// panel3
			// 
			this.panel3.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel3.Controls.Add(this.buttonDelete);
			this.panel3.Location = new System.Drawing.Point(-2, 591);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(136, 123);
			this.panel3.TabIndex = 17;
			// 
			// buttonExit
			// 
			this.buttonExit.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.buttonExit.Location = new System.Drawing.Point(65, 19);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new System.Drawing.Size(132, 45);
			this.buttonExit.TabIndex = 18;
			this.buttonExit.Text = "筆ぐるめに戻る";
			this.buttonExit.UseVisualStyleBackColor = true;
			this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
			// 
			// panel4
			// 
			this.panel4.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.panel4.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel4.Controls.Add(this.buttonExit);
			this.panel4.Location = new System.Drawing.Point(-2, 504);
			this.panel4.Name = "panel4";
			this.panel4.Size = new System.Drawing.Size(270, 86);
			this.panel4.TabIndex = 19;
			// 
			// FGPhoto2
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(992, 715);
			this.Controls.Add(this.panel4);
			this.Controls.Add(this.panel3);
			this.Controls.Add(this.buttonLayout);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.buttonShuffle);
			this.Controls.Add(this.comboBoxAspect);
			this.Controls.Add(this.comboBoxKind);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonRight);
			this.Controls.Add(this.buttonLeft);
			this.Controls.Add(this.pictureBoxCanvas);
			this.DoubleBuffered = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "FGPhoto2";
			this.Text = "筆ぐるめ － コラージュ";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FGPhoto2_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxCanvas)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownTate)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownYoko)).EndInit();
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBarShadow)).EndInit();
			this.panel3.ResumeLayout(false);
			this.panel4.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Gives a node its rectangle and splits it along the longer side, in proportion to the
		/// leaf counts of the two subtrees. Example: 960x540 with 5 leaves, 2 on the left, gives
		/// iSplit = 960*2/5 = 384, so the left child is 384x540 and the right child is 576x540 at x
		/// 384. Integer division sends any remainder to the right child.
		/// </summary>
		public void CalcRect(BTreeNode node, Rectangle rect)
		{
			node.Rect = rect;
			if ( node.Count > 1 )
			{
				int iSplit;
				Rectangle recLeft;
				Rectangle recRight;

				if ( rect.Width > rect.Height )
				{
					iSplit = rect.Width * node.Left.Count / node.Count;
					recLeft = new Rectangle(rect.X, rect.Y, iSplit, rect.Height );
					recRight = new Rectangle( rect.X + iSplit, rect.Y,
						rect.Width - iSplit , rect.Height );
				}
				else
				{
					iSplit = rect.Height * node.Left.Count / node.Count;
					recLeft = new Rectangle(rect.X, rect.Y, rect.Width,	iSplit);
					recRight = new Rectangle( rect.X, rect.Y + iSplit, 
						rect.Width, rect.Height - iSplit );
				}
				CalcRect(node.Left, recLeft);
				CalcRect(node.Right, recRight);
			}
		}

		/// <summary>
		/// Walks the leaves from left to right, so mosaic rectangle i pairs with photo i. index
		/// must start at 0, and array must have room for every leaf.
		/// </summary>
		public void RecArray(BTreeNode node, ref Rectangle[] array, ref int index)
		{
			if ( node.Count == 1 )
			{
				array[index++] = node.Rect;
				return;
			}
			RecArray( node.Left, ref array, ref index );
			RecArray( node.Right, ref array, ref index );
		}

		/// <summary>
		/// count should equal the root's Count, which is the leaf total, so that every leaf has a
		/// slot.
		/// </summary>
		public Rectangle[] GetRectArray( BTreeNode node, int count)
		{
			Rectangle[] array = new Rectangle[count];
			int index = 0;
			RecArray( node, ref array, ref index );
			return array;
		}

		/// <summary>
		/// Fits a rectangle with rcSrc's aspect ratio inside wDst x hDst less margin on each side,
		/// centred. Example: 960x540 into 722x589 with margin 10 leaves 702x569. 540/569 &lt;
		/// 960/702, so the height is 540*702/960 = 394 and the result is (10, 97, 702, 394). In the
		/// first branch, w holds a height.
		/// </summary>
		private static Rectangle GetInsideRect(Rectangle rcSrc, int wDst, int hDst, int margin)
		{
			wDst -= margin * 2;
			hDst -= margin * 2;

			double ratio_Hv = (double)rcSrc.Height / (double)hDst;
			double ratio_Wv = (double)rcSrc.Width  / (double)wDst;
			Rectangle rc;
			int w;
			if (ratio_Hv < ratio_Wv)
			{
				w = rcSrc.Height * wDst / rcSrc.Width;
				rc = new Rectangle(0, (hDst - w) / 2, wDst, w);
			}
			else
			{
				w = rcSrc.Width * hDst / rcSrc.Height;
				rc = new Rectangle((wDst - w) / 2, 0, w, hDst);
			}
			rc.Offset(margin, margin);
			return rc;
		}

		/// <summary>
		/// Returns a bitmap of exactly w x h with the whole image fitted inside. The unused bands
		/// keep the new bitmap's initial transparent pixels.
		/// </summary>
		private static Image CreateThumbnail(Image org, int w, int h)
		{
			Bitmap bmp = new Bitmap(w, h);	// Create New Bitmap.
			Rectangle rcSrc = new Rectangle(0, 0, org.Width, org.Height);	// Source Rect.
			Rectangle rcDst = GetInsideRect(rcSrc, w, h, 0);	// Destination Rect.

			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.DrawImage(org, rcDst, rcSrc, GraphicsUnit.Pixel);
			}
			return bmp;
		}

		// ============================================================
		// 指定するサイズの CreateZoom 画像を作成
		// ============================================================
		private static Image CreateZoom(Image org, int w, int h)
		{
			Bitmap bmp = new Bitmap(w, h);	// Create New Bitmap.
			// Unlike CreateThumbnail, this fills the target by cropping the source around its
			// centre. Example: 4000x3000 into 320x270 takes wP = 3000*320/270 = 3555, so the crop
			// is 3555x3000 starting at x 222.
			double ratio_Hv = (double)org.Height / (double)h;
			double ratio_Wv = (double)org.Width  / (double)w;
			Rectangle rcSrc;
			Rectangle rcDst = new Rectangle(0, 0, w, h);
			int wP;
			if (ratio_Hv < ratio_Wv)
			{
				wP = org.Height * w / h;
				rcSrc = new Rectangle((org.Width - wP) / 2, 0, wP, org.Height);
			}
			else
			{
				wP = org.Width * h / w;
				rcSrc = new Rectangle(0, (org.Height - wP) / 2, org.Width, wP);
			}

			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.DrawImage(org, rcDst, rcSrc, GraphicsUnit.Pixel);
			}

			return bmp;
		}

		/// <summary>
		/// When no kind is selected (index -1), nothing is rebuilt, but the canvas is still
		/// invalidated.
		/// </summary>
		private void Redraw()
		{
			switch ( comboBoxKind.SelectedIndex )
			{
				case 0:			// タイル
					ReplaceCollage(SetTile());
					break;
				case 1:			// モザイク
					ReplaceCollage(SetMosaic());
					break;
				case 2:			// ランダム
					ReplaceCollage(SetRandom());
					break;
			}
			pictureBoxCanvas.Invalidate();
		}

		// The old collage is disposed only once the new one is built.
		private void ReplaceCollage( Image img )
		{
			Bitmap oldBmp = collagebmp;
			collagebmp = (Bitmap)img;
			if ( oldBmp != null )
				oldBmp.Dispose();
		}

		/// <summary>
		/// Shuffles the list items in place (Fisher–Yates) and resets the selection and scroll
		/// position. Layout data is kept, so the photos move among the same rectangles or
		/// positions.
		/// </summary>
		private void Shuffle()
		{
			System.Random rng = new Random();
			int n = listBoxPhoto.Items.Count;

			while ( n > 1 )
			{
				n--;
				int k = rng.Next(n + 1);
				object temp = listBoxPhoto.Items[k];
				listBoxPhoto.Items[k] = listBoxPhoto.Items[n];
				listBoxPhoto.Items[n] = temp;
			}
			listBoxPhoto.SelectedIndex = -1;
			listBoxPhoto.TopIndex = 0;
			listBoxPhoto.Invalidate();
		}

		private Size GetViewSize()
		{
			// Output pixel sizes for aspect index 0 to 3. The aspect combo must have a selection
			// before any layout or paint code calls this.
			int[,] bsize = { {960,540}, {540,960}, {800,600}, {600,800}, };
			return new Size( bsize[comboBoxAspect.SelectedIndex,0],
				bsize[comboBoxAspect.SelectedIndex,1] );
		}

		// タイルの取得
		private Image SetTile()
		{
			// Fills a grid of iTate rows by iYoko columns. Each cell is the view size divided by
			// the grid size; for example 960x540 with 2x3 gives 320x270 cells. Photos are used in
			// list order and cropped by CreateZoom.
			Cursor.Current = Cursors.WaitCursor;
            Size viewSize = GetViewSize();
			int iTate = (int)numericUpDownTate.Value;
			int iYoko = (int)numericUpDownYoko.Value;
			int iW = viewSize.Width / iYoko;
			int iH = viewSize.Height / iTate;

			Bitmap bmp = new Bitmap(viewSize.Width,viewSize.Height);	// Create New Bitmap.
			int index = 0;
			for ( int hh = 0 ; hh < iTate ; hh++ )
			{
				for ( int ww = 0 ; ww < iYoko ; ww++ )
				{
					ImageItem imgWK = (ImageItem)listBoxPhoto.Items[index];
					// Each cell reopens the original file from its path, because the list only
					// holds small thumbnails.
					FileStream fs = new FileStream(imgWK.Text, FileMode.Open, FileAccess.Read);
					Image imgSrc = Image.FromStream(fs);

					using (Graphics g = Graphics.FromImage(bmp))
					{
						using (Image imgZoom = CreateZoom(imgSrc, iW, iH))
							g.DrawImage(imgZoom, iW * ww, iH * hh );
					}
					imgSrc.Dispose();
					fs.Close();
					index++;
					// When the photos run out, either wrap to the first photo or return early,
					// which leaves the remaining cells transparent.
					if ( index == itemCount )
					{
						if ( checkBoxSame.Checked )
						{
							index = 0;
						}
						else
						{
							return bmp;
						}
					}
				}
			}
			return bmp;
		}

		/// <summary>
		/// Builds a new random split tree with itemCount leaves over the whole view, then flattens
		/// it into one rectangle per photo.
		/// </summary>
		private void MakeMosaicData()
		{
			Size viewSize = GetViewSize();

			Random rng = new Random();
			BTreeNode root = new BTreeNode(itemCount, rng);
			CalcRect(root, new Rectangle(0, 0, viewSize.Width, viewSize.Height));
			mosaicData = GetRectArray(root, itemCount);    
		}

		// モザイクの取得
		private Image SetMosaic()
		{
			Cursor.Current = Cursors.WaitCursor;
			Size viewSize = GetViewSize();
			Bitmap bmp = new Bitmap(viewSize.Width,viewSize.Height);   // Create New Bitmap.

			// Relies on mosaicData having at least itemCount entries, which is why every handler
			// that changes the count or the aspect regenerates it.
			for ( int i = 0 ; i < itemCount ; i++ )
			{
				ImageItem imgWK = (ImageItem)listBoxPhoto.Items[i];
				FileStream fs = new FileStream(imgWK.Text, FileMode.Open, FileAccess.Read);
				Image imgSrc = Image.FromStream(fs);
				using (Graphics g = Graphics.FromImage(bmp))
				{
					using (Image imgZoom = CreateZoom(imgSrc, mosaicData[i].Width, mosaicData[i].Height))
						g.DrawImage(imgZoom, mosaicData[i].X, mosaicData[i].Y);
				}
				imgSrc.Dispose();
				fs.Close();
			}
			return bmp;
		}

		/// <summary>
		/// Each thumbnail box is a third of the view; diag2 is half its diagonal, the furthest a
		/// rotated corner can reach from the centre. Centres are kept diag2 from the edges and
		/// snapped to multiples of 10. Example: on 960x540, diag1 = 367 and diag2 = 183, so x falls
		/// in 180 to 760 and y in 180 to 340.
		/// </summary>
		private void MakeRandomData()
		{
            Size viewSize = GetViewSize();

			int tw = viewSize.Width / 3;
			int th = viewSize.Height / 3;
			int diag1 = (int)Math.Sqrt(tw * tw + th * th);
			int diag2 =  diag1 / 2;

			randomData = new RandomData[itemCount];

			Random rng = new Random();
			for ( int i = 0 ; i < itemCount ; i++ )
			{
                int x = rng.Next(diag2 / 10, (viewSize.Width - diag2) / 10) * 10;
                int y = rng.Next(diag2 / 10, (viewSize.Height - diag2) / 10) * 10;
				// Next(0,90) returns 0 to 89, so the angle ranges from -45 to 44 degrees.
				float deg = rng.Next(0,90)-45;
				randomData[i] = new RandomData( x, y, deg );
			}
		}

		/// <summary>
		/// Centre point and rotation in degrees for one photo of the random layout.
		/// </summary>
		public class RandomData
		{
			private int x;
			private int y;
			private float degree;
			public RandomData( int _x, int _y, float _d)
			{
				x = _x;
				y = _y;
				degree = _d;
			}
			public int X
			{
				get{ return x; }
				set{ x = value; }
			}
			public int Y
			{
				get{ return y; }
				set{ y = value; }
			}
			public float Degree
			{
				get{ return degree; }
				set{ degree = value; }
			}
		}

        // ============================================================
        // ドロップシャドー付きビットマップを作成 2008.06.23
        // ============================================================
        private static unsafe Bitmap AppendDropShadow(Bitmap srcBmp, int blur, Point distance, Color shadowColor, out Point baseOffset)
        {
            // The shadow is a box blur of the source alpha over a (2*blur+1) square window, moved
            // by distance and tinted shadowColor; the source is drawn on top. The output covers
            // the union of both, and baseOffset says where that union starts relative to the
            // source origin. Example: 100x80 with blur 5 and distance (3,3) gives a 110x90 result,
            // baseOffset (-2,-2), and the source drawn at (2,2).
            baseOffset = new Point(0, 0);
            Rectangle srcBmpRect = new Rectangle(0, 0, srcBmp.Width, srcBmp.Height);
            Rectangle shadowBound = srcBmpRect;
            shadowBound.Offset(distance);
            shadowBound.Inflate(blur, blur);

            Rectangle finalObjectBound = Rectangle.Union(srcBmpRect, shadowBound);

            baseOffset.X = finalObjectBound.X - srcBmpRect.X;
            baseOffset.Y = finalObjectBound.Y - srcBmpRect.Y;

            Bitmap disBmpWithShadow = new Bitmap(finalObjectBound.Width, finalObjectBound.Height, PixelFormat.Format32bppArgb);
            BitmapData disBmpData = disBmpWithShadow.LockBits(new Rectangle(0, 0, finalObjectBound.Width, finalObjectBound.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            BitmapData srcBmpData = srcBmp.LockBits(srcBmpRect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

            byte* pDistrBmpPtr = (byte*)disBmpData.Scan0 + (shadowBound.Y - finalObjectBound.Y) * disBmpData.Stride + (shadowBound.X - finalObjectBound.X) * 4;
            byte* pSrcBmpPtr = (byte*)srcBmpData.Scan0 + (-blur - blur) * srcBmpData.Stride + (-blur - blur) * 4;

            int sbWidth = shadowBound.Width;
            int sbHeight = shadowBound.Height;
            int srcWidth = srcBmp.Width;
            int srcHeight = srcBmp.Height;
            // Divisor for the blur average; blur 5 gives 121. Pixels outside the source add
            // nothing but still count here, so the shadow fades out at its edges.
            int cnt = (1 + blur + blur) * (1 + blur + blur);

            byte r = shadowColor.R;
            byte g = shadowColor.G;
            byte b = shadowColor.B;
            // The shadow colour's own alpha scales the blurred coverage.
            float alpha = shadowColor.A / 255f;
            int disStride = disBmpData.Stride;
            int srcStride = srcBmpData.Stride;
            for (int yy = 0; yy < sbHeight; ++yy)
            {
                byte* pDistrBmpCur = pDistrBmpPtr;
                byte* pSrcBmpRow = pSrcBmpPtr;

                for (int xx = 0; xx < sbWidth; ++xx)
                {
                    int a = 0;
                    byte* pSrcBmpCur = pSrcBmpRow;

                    // For shadow pixel (xx,yy), the window runs from xx-2*blur to xx, which is
                    // centred on source column xx-blur, because the shadow rectangle was inflated
                    // by blur.
                    for (int by = yy - blur - blur; by <= yy; ++by)
                    {
                        if ((by >= 0) && (by < srcHeight))
                        {
                            byte* pSrcBmpRow2 = pSrcBmpCur;

                            for (int bx = xx - blur - blur; bx <= xx; ++bx)
                            {
                                if ((bx >= 0) && (bx < srcWidth))
                                    a += *(pSrcBmpRow2 + 3);
                                pSrcBmpRow2 = pSrcBmpRow2 + 4;
                            }
                        }

                        pSrcBmpCur = pSrcBmpCur + srcStride;
                    }

                    *pDistrBmpCur = b;
                    *(pDistrBmpCur + 1) = g;
                    *(pDistrBmpCur + 2) = r;
                    *(pDistrBmpCur + 3) = (byte)((a / cnt) * alpha);

                    pDistrBmpCur = pDistrBmpCur + 4;
                    pSrcBmpRow = pSrcBmpRow + 4;
                }

                pDistrBmpPtr = pDistrBmpPtr + disStride;
                pSrcBmpPtr = pSrcBmpPtr + srcStride;
            }
            // Both bitmaps are unlocked before a Graphics draws on them.
            srcBmp.UnlockBits(srcBmpData);
            disBmpWithShadow.UnlockBits(disBmpData);

            using (Graphics gr = Graphics.FromImage(disBmpWithShadow))
            {
                // Draws the source over its shadow, shifted by the inverse of baseOffset.
                gr.DrawImage(srcBmp, srcBmpRect.X - finalObjectBound.X, srcBmpRect.Y - finalObjectBound.Y, srcBmp.Width, srcBmp.Height);		
            }
            return disBmpWithShadow;
        }     

        // ============================================================
        // ランダムの取得
        // ============================================================
        private Image SetRandom()
		{
			// Box size is a third of the view, swapped to match the photo's orientation. On a
			// 960x540 view (320x180), a portrait photo gets 180x320. A square photo takes the
			// portrait branch.
			Cursor.Current = Cursors.WaitCursor;
            Size viewSize = GetViewSize();

			Bitmap bmp = new Bitmap(viewSize.Width,viewSize.Height);   // Create New Bitmap.

			int tw = viewSize.Width / 3;
            int th = viewSize.Height / 3;

			for ( int index = 0 ; index < itemCount ; index++ )
			{
				ImageItem imgWK = (ImageItem)listBoxPhoto.Items[index];
				FileStream fs = new FileStream(imgWK.Text, FileMode.Open, FileAccess.Read);
				Image imgSrc = Image.FromStream(fs);

				int mw;
				int mh;
				bool bSwap = false;
				if ( imgSrc.Width > imgSrc.Height )
				{
					if ( tw < th )
					{
						bSwap = true;
					}
				}
				else
				{
					if ( tw > th )
					{
						bSwap = true;
					}
				}
				if ( bSwap )
				{
					mw = th;
					mh = tw;
				}
				else
				{
					mw = tw;
					mh = th;
				}

				// With a shadow, the rotated thumbnail is first drawn centred in a temporary
				// bitmap, so the blur can read its alpha.
				if ( checkBoxShadow.Checked )
				{
					int shadowWidth = trackBarShadow.Value;
					// The rotated bounding box is iw = mw*cos + mh*sin. Example: 320x180 at 30
					// degrees gives 367x315, and shadow width 5 adds 11 to each side, giving
					// 378x326. Abs is used because the box is the same for plus or minus the same
					// angle.
					double radian = Math.Abs(randomData[index].Degree) * Math.PI / 180;
					int iw = (int)(mw * (float)Math.Cos(radian) + mh * (float)Math.Sin(radian));
					int ih = (int)(mw * (float)Math.Sin(radian) + mh * (float)Math.Cos(radian));
					iw += shadowWidth * 2 + 1;
					ih += shadowWidth * 2 + 1;
					Bitmap tmpBmp = new Bitmap(iw, ih);			// 角度回転用にビットマップを準備
					using (Graphics gImg= Graphics.FromImage(tmpBmp))
					{
                        gImg.ResetTransform();
                        gImg.TranslateTransform(iw / 2, ih / 2);							// 画像の中央を座標の中心に持っていく
						gImg.RotateTransform(randomData[index].Degree);						// 画像を回転
						using (Image imgThumb = CreateThumbnail(imgSrc, mw, mh))
							gImg.DrawImage(imgThumb, -mw / 2, -mh / 2);	// 描画されるとき、画像の中央が座標の中心になる
					}

					Point p;
					Bitmap rotBmp = tmpBmp;
					// The shadow is shifted by two thirds of its width; width 5 gives (3,3). That
					// shift is always smaller than the blur, so p comes back negative.
					tmpBmp = AppendDropShadow(rotBmp, shadowWidth,
						new Point(shadowWidth * 2 / 3, shadowWidth * 2 / 3),Color.Black, out p);
					rotBmp.Dispose();

					using (Graphics g = Graphics.FromImage(bmp))
					{
						// Puts the temporary bitmap's centre on the stored point. Adding p
						// accounts for the growth to the left and top from AppendDropShadow.
						g.DrawImage(tmpBmp, randomData[index].X - iw / 2 + p.X,
							randomData[index].Y - ih / 2 + p.Y);
					}
					tmpBmp.Dispose();
				}
				else
				{
					// Without a shadow, the thumbnail is rotated straight onto the canvas around
					// the stored centre.
					using (Graphics g = Graphics.FromImage(bmp))
					{
						g.ResetTransform();											// Define the follow processing from the coordinates of the original.
						g.TranslateTransform(randomData[index].X, randomData[index].Y);	// Move the coordinates of the drawing
						g.RotateTransform(randomData[index].Degree);						// Rotated coordinates
						using (Image imgThumb = CreateThumbnail(imgSrc, mw,mh))
							g.DrawImage(imgThumb, -mw/2, -mh/2); // Drawing
					}
				}
				imgSrc.Dispose();
				fs.Close();
			}
			return bmp;
		}

		/// <summary>
		/// Builds the designer controls, adds the two custom controls, loads every listed photo as
		/// a thumbnail, then selects the initial layout.
		/// </summary>
		public FGPhoto2( string[] args )
		{
			InitializeComponent();
			// Used only to read DpiX and DpiY for choosing control positions, then disposed.
			Graphics graphics = this.CreateGraphics();

            Point loc = buttonLeft.Location;
            Point poi = new Point(0, 0);
            Size  siz = new Size(0, 0);
            Size siz2 = comboBoxAspect.Size;

			// The list starts just right of the left arrow button.
			loc.X += buttonLeft.Size.Width;

            // When the DPI values are not both 1, the colour combo and list positions are derived
            // from designer controls; otherwise the fixed coordinates below are used.
            if (graphics.DpiX != 1 || graphics.DpiY != 1)
            {
                poi.X = comboBoxAspect.Location.X - 10;
                poi.Y = label6.Location.Y - 5;
                siz.Width = buttonRight.Location.X - buttonLeft.Location.X;
                siz.Height = buttonLeft.Size.Height;
            }

            this.MinimumSize = new Size(720, 560);

            this.listBoxPhoto = new ListBoxEx();
            this.listBoxPhoto.TabIndex = 1;
            if (graphics.DpiX == 1 && graphics.DpiY == 1)
            {
                this.listBoxPhoto.Location = new Point(153, 591);
                this.listBoxPhoto.Size = new Size(821, 124);
            }
            else
            {
                this.listBoxPhoto.Location = loc;
                this.listBoxPhoto.Size = siz;
            }
            this.listBoxPhoto.Name = "listboxPhoto";
            this.listBoxPhoto.SizeChanged += new System.EventHandler(this.listBoxPhoto_SizeChanged);
            this.Controls.Add(this.listBoxPhoto);

			// ColorComboBox のインスタンスを生成
            this.comboBoxColor = new ColorComboBox();

            this.comboBoxColor.Location = poi;
            this.comboBoxColor.Name = "comboBoxColor";
            this.comboBoxColor.Size = siz2;

            if (graphics.DpiX == 1 && graphics.DpiY == 1)
            {
                this.comboBoxColor.Location = new Point(74, 12);
                this.comboBoxColor.Name = "comboBoxColor";
                this.comboBoxColor.Size = new Size(149, 20);
            }
            graphics.Dispose();

            this.comboBoxColor.TabIndex = 4;
            this.comboBoxColor.SelectedIndexChanged += new System.EventHandler(this.comboBoxColor_SelectedIndexChanged);
            this.panel2.Controls.Add(this.comboBoxColor);
 
			//個数の算出
			dspCount = listBoxPhoto.ClientSize.Width / listBoxPhoto.ColumnWidth;

			//ファイルの読み込み
			outFileName = args[0];
			// One image path per line, read as Shift_JIS.
			string[] lines = File.ReadAllLines( args[1], Encoding.GetEncoding("shift_jis") );

			for ( int i = 0 ; i < lines.Length ; i++ )
			{
				FileStream fs = null;
                Image imgSrc = null;
				try
				{
					// The full image is read only to make a 110x110 thumbnail; the path is kept so
					// layouts can reload the full file.
					fs = new FileStream(lines[i], FileMode.Open, FileAccess.Read);
					imgSrc = Image.FromStream(fs);
					Image imgWK = CreateThumbnail(imgSrc, 
						listBoxPhoto.ImageSize.Width, listBoxPhoto.ImageSize.Height);
					ImageItem item = new ImageItem(lines[i], imgWK);
					listBoxPhoto.Items.Add(item);
				}
				catch
				{
					// Any failure ends start-up. Main sees bError and never runs the form.
					MessageBox.Show("画像の読み込みに失敗しました。\nコラージュを終了します。");
					bError = true;
				}
				finally
				{
					if ( imgSrc != null )
						imgSrc.Dispose();
					if ( fs != null )
						fs.Close();
				}
                if ( bError )
                {
                    Application.Exit();
                    return;
                }
			}

			// Sets itemCount, which the layout code needs before the combo selections below fire.
			NormalizeListBox();

			// それから、初期コンボセット
			comboBoxKind.SelectedIndex = -1;
			// Kind is first reset to -1, so this aspect change only invalidates. The aspect must
			// be valid before a kind is chosen, because GetViewSize indexes by it.
			comboBoxAspect.SelectedIndex = 0;
			// Fires comboBoxKind_SelectedIndexChanged, which shows the tile panel and draws the
			// first collage.
			comboBoxKind.SelectedIndex = 0;
			// Starts on the last colour entry, which is transparent.
			comboBoxColor.SelectedIndex = comboBoxColor.Items.Count - 1;
		}

		//************************************************************
		// pictureBoxCanvas の再描画 時
		//************************************************************
		private void pictureBoxCanvas_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			// 背景を先に市松模様に。
			HatchBrush brush = new HatchBrush(HatchStyle.LargeCheckerBoard,
				Color.LightGray,Color.White);
			// The checkerboard shows through every transparent area of the collage.
			e.Graphics.FillRectangle(brush,0,0,pictureBoxCanvas.Width,pictureBoxCanvas.Height);
            brush.Dispose();

			if ( collagebmp != null )
			{
				int margin = 10;

				// The collage keeps its view aspect and is scaled into the canvas with a 10-pixel
				// margin, so resizing needs no rebuild.
				Size viewSize = GetViewSize();
				Rectangle rcSrc = new Rectangle(0, 0, viewSize.Width, viewSize.Height);
				Rectangle rcDst = GetInsideRect(rcSrc, pictureBoxCanvas.Width,
					pictureBoxCanvas.Height, margin);

				//ランダム時には背後に背景色入り四角
				if ( comboBoxKind.SelectedIndex == 2 )
				{
					// Only the random layout gets a background-colour fill behind it.
					ColorItem li = (ColorItem)comboBoxColor.Items[comboBoxColor.SelectedIndex];
					Brush b = new SolidBrush(li.BackColor);
					e.Graphics.FillRectangle(b, rcDst);
					b.Dispose();
				}

				//描画
				e.Graphics.DrawImage(collagebmp, rcDst, rcSrc, GraphicsUnit.Pixel);

				//枠を点線で描画。
                rcDst.Inflate(1, 1);
				// The dashed frame sits one pixel outside the collage area.
				Pen p = new Pen(Color.Black, 1);
				p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
				e.Graphics.DrawRectangle(p, rcDst);
                p.Dispose();
			}
		}

		//************************************************************
		// buttonLeft 時
		//************************************************************
		private void buttonLeft_Click(object sender, System.EventArgs e)
		{
			// NormalizeListBox clamps the new TopIndex and refreshes the arrow buttons.
			listBoxPhoto.TopIndex--;
			NormalizeListBox();
		}

		//************************************************************
		// buttonRight 時
		//************************************************************
		private void buttonRight_Click(object sender, System.EventArgs e)
		{
			listBoxPhoto.TopIndex++;
			NormalizeListBox();
		}

		//************************************************************
		// 選択種別が変更になった 時
		//************************************************************
		private void comboBoxKind_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Index -1 only comes from the constructor's reset.
			if ( comboBoxKind.SelectedIndex < 0 )
			{
				return;
			}

			// panel1 holds the tile settings and panel2 the background and shadow settings. The
			// mosaic and random kinds get fresh layout data each time they are selected.
			switch ( comboBoxKind.SelectedIndex )
			{
				case 0:		// タイル
					buttonLayout.Visible = false;
					panel1.Visible = true;
					panel2.Visible = false;
					break;
				case 1:		// モザイク
					buttonLayout.Visible = true;
					panel1.Visible = false;
					panel2.Visible = false;
					MakeMosaicData();
					break;
				case 2:		// ランダム
					buttonLayout.Visible = true;
					panel1.Visible = false;
					panel2.Visible = true;
					MakeRandomData();
					break;
			}
			this.Redraw();
		}

		//************************************************************
		// 選択比率が変更になった 時
		//************************************************************
		private void comboBoxAspect_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Mosaic rectangles and random positions depend on the view size, so they are
			// regenerated.
			switch ( comboBoxKind.SelectedIndex )
			{
				case 1:
					MakeMosaicData();
					break;
				case 2:
					MakeRandomData();
					break;
			}
			this.Redraw();
		}

		//************************************************************
		// numericUpDownTate_ValueChanged 時
		//************************************************************
		private void numericUpDownTate_ValueChanged(object sender, System.EventArgs e)
		{
			// Rebuilds the tile collage directly, without going through Redraw's dispatch on kind.
			ReplaceCollage(SetTile());
			pictureBoxCanvas.Invalidate();
		}

		//************************************************************
		// numericUpDownYoko_ValueChanged 時
		//************************************************************
		private void numericUpDownYoko_ValueChanged(object sender, System.EventArgs e)
		{
			ReplaceCollage(SetTile());
			pictureBoxCanvas.Invalidate();
		}

		//************************************************************
		// checkBoxSame_CheckStateChanged 時
		//************************************************************
		private void checkBoxSame_CheckStateChanged(object sender, System.EventArgs e)
		{
			ReplaceCollage(SetTile());
			pictureBoxCanvas.Invalidate();
		}

		//************************************************************
		// pictureBoxCanvas_SizeChanged 時
		//************************************************************
		private void pictureBoxCanvas_SizeChanged(object sender, System.EventArgs e)
		{
			// The collage is scaled at paint time, so only a repaint is needed.
			pictureBoxCanvas.Invalidate();
		}

		//************************************************************
		// buttonShuffle_Click 時
		//************************************************************
		private void buttonShuffle_Click(object sender, System.EventArgs e)
		{
			// The same layout data is reused, so only the photo order changes.
			Shuffle();
			Redraw();
		}

		//************************************************************
		// buttonDelete_Click 時
		//************************************************************
		private void buttonDelete_Click(object sender, System.EventArgs e)
		{
			// Needs a selected thumbnail; otherwise nothing happens.
			int index = listBoxPhoto.SelectedIndex;
			if ( index < 0 )
			{
				return;
			}

			if ( System.Windows.Forms.DialogResult.Yes ==
				MessageBox.Show("削除しますか？","確認",MessageBoxButtons.YesNo, 
				MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2 ) )
			{
				// The layout arrays were sized for the old count, so they are rebuilt after
				// NormalizeListBox updates itemCount.
				listBoxPhoto.Items.RemoveAt(index);
				NormalizeListBox();
				switch ( comboBoxKind.SelectedIndex )
				{
					case 1:
						MakeMosaicData();
						break;
					case 2:
						MakeRandomData();
						break;
				}
				Redraw();
			}
		}

		//************************************************************
		// 背景色が変更されたとき
		//************************************************************
		private void comboBoxColor_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Background colour is applied only at paint and output time, so the collage is not
			// rebuilt.
			pictureBoxCanvas.Invalidate();
		}

		//************************************************************
		// 「レイアウト変更」ボタンを押下
		//************************************************************
		private void buttonLayout_Click(object sender, System.EventArgs e)
		{
			// Makes a new random layout for the mosaic or random kind, then redraws.
			switch( comboBoxKind.SelectedIndex )
			{
				case 1:			// モザイク
					MakeMosaicData();
					Redraw();
					break;
				case 2:			// ランダム
					MakeRandomData();
					Redraw();
					break;
			}
		}

		//************************************************************
		// 写真に影を付けるテキストが押下
		//************************************************************
		private void checkBoxShadow_CheckStateChanged(object sender, System.EventArgs e)
		{
			// Rebuilds the random collage with the existing randomData.
			ReplaceCollage(SetRandom());
			pictureBoxCanvas.Invalidate();
		}

		//************************************************************
		// 影幅が変更
		//************************************************************
		private void trackBarShadow_Scroll(object sender, System.EventArgs e)
		{
			// The width has no effect until shadows are enabled.
			if ( checkBoxShadow.Checked )
			{
				ReplaceCollage(SetRandom());
				pictureBoxCanvas.Invalidate();
			}
		}

		//************************************************************
		// 画像生成
		//************************************************************
		private void OutFile()
		{
			// Composes the final PNG at full view size. This adds the background fill for the
			// random kind and needs collagebmp to be non-null.
			Size viewSize = GetViewSize();
			Bitmap bmp = new Bitmap(viewSize.Width, viewSize.Height);   // Create New Bitmap.
			Rectangle rcDst = new Rectangle(0, 0, viewSize.Width, viewSize.Height);

			using (Graphics g = Graphics.FromImage(bmp))
			{
				//ランダム時には背後に背景色入り四角
				if ( comboBoxKind.SelectedIndex == 2 )
				{
					ColorItem li = (ColorItem)comboBoxColor.Items[comboBoxColor.SelectedIndex];
					Brush b = new SolidBrush(li.BackColor);
					g.FillRectangle(b, rcDst);
					b.Dispose();
				}

				//描画
				g.DrawImage(collagebmp, rcDst);
			}
			bmp.Save(outFileName, ImageFormat.Png);
		}
    
        //************************************************************
        // 閉じようとしたとき
        //************************************************************
        private void FGPhoto2_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Yes writes the PNG, sets exit code 1 and lets the close go ahead. No closes without
            // output. Cancel keeps the window open.
            switch ( MessageBox.Show("コラージュを作成して終了しますか？", "終了",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button1))
            {
                case DialogResult.Yes:	// Yes    
                    Environment.ExitCode=1;
                    OutFile();
                    return;
                case DialogResult.Cancel:	// Cancel
                    e.Cancel=true;
                    return;
            }
        
        }
    
		//************************************************************
		// 個数を正規化、リストの許可変更を行う
		//************************************************************
		void NormalizeListBox()
		{
			// Clamps TopIndex so the last page stays full. Example: if 6 columns fit and there are
			// 10 items, a top of 7 becomes 4.
			dspCount = listBoxPhoto.ClientSize.Width / listBoxPhoto.ColumnWidth;

			int top = listBoxPhoto.TopIndex;
			itemCount = listBoxPhoto.Items.Count;

			if ( dspCount > itemCount - top )
				top = itemCount - dspCount;

			if ( top < 0 )
				top = 0;
			
			listBoxPhoto.TopIndex = top;

			// The arrows are enabled only when there are hidden items on that side.
			buttonLeft.Enabled = top > 0;
			buttonRight.Enabled = itemCount - dspCount > top;
			
			// Deleting is disabled once two or fewer photos remain.
			if( itemCount <= 2 ) {
				buttonDelete.Enabled=false;
			}

			// Layouts use only the first 12 photos, although the list can hold more.
			if ( itemCount > 12 )
			{
				itemCount = 12; // リストボックスの上限を12とします。
			}

		}

		//************************************************************
		// リストの範囲が変更の場合は、個数を再計算
		//************************************************************
		private void listBoxPhoto_SizeChanged(object sender, System.EventArgs e)
		{
			NormalizeListBox();
		}
		//************************************************************
		// buttonExit_Click
		//************************************************************
        private void buttonExit_Click(object sender, EventArgs e)
        {
            // Goes through FGPhoto2_FormClosing, so the save prompt still appears.
            Close();
        }

		/// <summary>
		/// Random split tree: each node records how many photos fall in its area, and leaves have a
		/// Count of 1.
		/// </summary>
		public class BTreeNode
		{
			protected BTreeNode left;
			protected BTreeNode right;
			protected int count;
			protected Rectangle rect;
			public BTreeNode Left
			{
				get{ return left; }
				set{ left = value; }
			}
			public BTreeNode Right
			{
				get{ return right; }
				set{ right = value; }
			}
			public int Count
			{
				get{ return count; }
				set{ count = value; }
			}
			public Rectangle Rect
			{
				get{ return rect; }
				set{ rect = value; }
			}
			public BTreeNode( int count, Random rng)
			{
				Count = count;
				if ( count > 1 )
				{
					int leftCount;
					// Next's upper bound is exclusive, so leftCount falls in 1 to count-2, and an
					// even half is never taken. Example: count 5 gives 1 or 3; count 4 gives 1.
					if ( count > 3 )
					{
						do
						{
							leftCount = rng.Next(1, count - 1);
						} while ( leftCount == count / 2 );
					}
					else
					{
						leftCount = 1;
					}

					int rightCount = count - leftCount;
					Left = new BTreeNode(leftCount, rng);
					Right= new BTreeNode(rightCount, rng);
				}
			}
		}    

		/// <summary>
		/// Pairs a full-image file path with the small thumbnail drawn in the list.
		/// </summary>
		public class ImageItem
		{
			private string text = "";
			private Image image = null;
			
			public ImageItem(string txt, Image img)
			{
				text = txt;
				image = img;
			}
			public string Text
			{
				get { return text; }
				set { text = value; }
			}
			public Image Image
			{
				get { return image; }
				set { image = value; }
			}
		}

		/// <summary>
		/// Horizontal multi-column list of 120x120 thumbnails. Dragging one thumbnail onto another
		/// swaps them.
		/// </summary>
		public class ListBoxEx : ListBox
		{
			public ListBoxEx()
			{
				DrawMode = DrawMode.OwnerDrawFixed;
				MultiColumn = true;
				ColumnWidth = 120;
				ItemHeight  = 120;
                this.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
				this.AllowDrop = true;
				this.MouseDown += new MouseEventHandler(ListBoxEx_MouseDown);
				this.MouseUp   += new MouseEventHandler(ListBoxEx_MouseUp);
				this.MouseMove += new MouseEventHandler(ListBoxEx_MouseMove);
				this.QueryContinueDrag += new QueryContinueDragEventHandler(ListBoxEx_QueryContinueDrag);
				this.DragOver += new DragEventHandler(ListBoxEx_DragOver);
				this.DragDrop += new DragEventHandler(ListBoxEx_DragDrop);
			}

			/// <summary>
			/// Leaves 5 pixels on each side, so ImageSize is 110x110.
			/// </summary>
			private static int ImageMargin = 5;
			public Size ImageSize
			{
				get { return new Size(ColumnWidth - ImageMargin * 2, ItemHeight - ImageMargin * 2); }
			}

			/// <summary>
			/// Index of the thumbnail being dragged, or -1. OnDrawItem frames this index while a
			/// drag is in progress.
			/// </summary>
			private int sourceItem = -1;	// D&D開始アイテム
			public int DragItem
			{
				get { return sourceItem; }
				set { sourceItem = value; }
			}

			//************************************************************
			// マウスがダウン
			//************************************************************
			private void ListBoxEx_MouseDown(object sender, MouseEventArgs e)
			{
				// A drag can only begin from a left press on an item; other buttons clear the
				// press point.
				if (e.Button == MouseButtons.Left)
				{
					if ( this.IndexFromPoint(e.X, e.Y) >= 0 )
					{
						mouseDownPoint = new Point(e.X, e.Y);
					}
				}
				else
				{
					mouseDownPoint = Point.Empty;
				}
			}

			//************************************************************
			// マウスがアップ
			//************************************************************

			private void ListBoxEx_MouseUp(object sender, MouseEventArgs e)
			{
				mouseDownPoint = Point.Empty;
				sourceItem = -1;
			}

			//************************************************************
			// マウスが移動
			//************************************************************
			private Point mouseDownPoint;
			/// <summary>
			/// A drag starts only once the pointer leaves the system drag rectangle centred on the
			/// press point.
			/// </summary>
			private void ListBoxEx_MouseMove(object sender, MouseEventArgs e)
			{
				if ( mouseDownPoint != Point.Empty )
				{
					Rectangle mouseDownRect = new Rectangle(
						mouseDownPoint.X - SystemInformation.DragSize.Width / 2,
						mouseDownPoint.Y - SystemInformation.DragSize.Height / 2,
						SystemInformation.DragSize.Width,
						SystemInformation.DragSize.Height);

					if ( !mouseDownRect.Contains(e.X, e.Y) )
					{
						sourceItem = IndexFromPoint(mouseDownPoint);
                     
						if ( sourceItem < 0 ) return;
                     
						ImageItem dobj = (ImageItem)Items[sourceItem];
						// Cleared so that later mouse moves during this press do not start a
						// second drag.
						mouseDownPoint = Point.Empty;
						// A drop on the list ends the drag in DragDrop. A drag that is cancelled or
						// dropped elsewhere ends here.
						if ( DoDragDrop( dobj, DragDropEffects.Move) == DragDropEffects.None )
						{
							sourceItem = -1;
							this.Invalidate();
						}
					}
				}
			}

			//************************************************************
			// Add cancellation method  by "Esc" key
			//************************************************************
			private void ListBoxEx_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
			{
				// Cancel if the Esc key
				if ( e.EscapePressed )
				{
					// Esc stops the drag, and DoDragDrop then returns None.
					e.Action = DragAction.Cancel;
				}
			}

			//************************************************************
			// D＆D
			//************************************************************
			private void ListBoxEx_DragOver(object sender, DragEventArgs e)
			{
				// Accepts only ImageItem data with Move allowed, and selects the item under the
				// pointer as the drop target.
				if ( e.Data.GetDataPresent(typeof(ImageItem)) )
				{
					if ((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
					{
						e.Effect = DragDropEffects.Move;
						Point pnt = new Point(e.X,e.Y);
						pnt = PointToClient(pnt);
						int rowIndex = IndexFromPoint(pnt);
						if ( rowIndex != -1 )
						{
							this.SelectedIndex = rowIndex;
						}
						else
						{
							// A pointer in the 5-pixel strip left of the client area moves the
							// selection back one item, which the list box scrolls into view.
							Rectangle rct = new Rectangle(-5, 0, 5, ItemHeight);
							rowIndex = this.SelectedIndex;
							if ( rct.Contains(pnt) && rowIndex > 0 )
							{
								this.SelectedIndex = rowIndex - 1;
							}
						}
						// Assumes the list sits directly on an FGPhoto2 form, as the constructor
						// arranges.
						FGPhoto2 parentForm = (FGPhoto2)this.Parent;
						parentForm.NormalizeListBox();
					}
					else
					{
						e.Effect = DragDropEffects.None;
					}
				}
				else
				{
					e.Effect = DragDropEffects.None;
				}
			}

			//************************************************************
			// D＆Dの完了
			//************************************************************
			private void ListBoxEx_DragDrop(object sender, DragEventArgs e)
			{
				if ( e.Data.GetDataPresent(typeof(ImageItem)) )
				{
					ImageItem obj = (ImageItem)e.Data.GetData(typeof(ImageItem));
					Point pnt = new Point(e.X,e.Y);
					pnt = PointToClient(pnt);

					int rowIndex = IndexFromPoint(pnt);
					// A drop with no recorded source item is ignored.
					if ( rowIndex < 0 || DragItem < 0 )
						return;
					// The dragged item and the target item exchange places; dropping on itself
					// changes nothing.
					Items[DragItem] = Items[rowIndex];
					Items[rowIndex] = obj;

					//リストアイテムの入れ替え
					DragItem = -1;
					this.Invalidate();
					this.SelectedIndex = rowIndex;
					FGPhoto2 parentForm = (FGPhoto2)this.Parent;
					// Rebuilds the collage with the new order, keeping the same layout data.
					parentForm.Redraw();
				}
			}


			//************************************************************
			// 横スクロールバーを隠す
			//************************************************************
			protected override CreateParams CreateParams
			{
				get
				{
					CreateParams cp = base.CreateParams;
					// Scrolling goes through the arrow buttons, which move TopIndex.
					cp.Style &= ~0x100000; // WS_HSCROLL を外す
					return cp;
				}
			}

			//************************************************************
			// 画像描画
			//************************************************************
			protected override void OnDrawItem(DrawItemEventArgs e)
			{
				// Index -1 is passed when the list has no items.
				if ( e.Index == -1 )
				{
					return;
				}
				bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
				if ( !selected )
				{
					// Selected items skip the system highlight; they get the red frame below
					// instead.
					e.DrawBackground();
				}

				//画像描画
				Image img = ((ImageItem)Items[e.Index]).Image;
				e.Graphics.DrawImage(img, e.Bounds.X + ImageMargin, e.Bounds.Y + ImageMargin);

				//D＆Dの途中ならばドラッグ中のアイテムを選択扱い
				if ( sourceItem != -1 )
				{
					// While dragging, the frame follows the dragged item rather than the current
					// selection.
					selected = sourceItem == e.Index;
				}
             
				if ( selected )
				{
					Rectangle recR = e.Bounds;
					recR.Inflate(-1, -1);
					Pen p = new Pen(Color.Red, 2);
					e.Graphics.DrawRectangle(p, recR);
					p.Dispose();
				}
			}
		}

		/// <summary>
		/// Display name and colour for one background choice.
		/// </summary>
		public class ColorItem
		{
			private string text = "";
			private Color bgColor;
			public ColorItem(string txt, Color bg)
			{
				text = txt;
				bgColor = bg;
			}
			public string Text
			{
				get { return text; }
				set { text = value; }
			}
			public Color BackColor
			{
				get { return bgColor; }
				set { bgColor = value; }
			}
		}

		public class ColorComboBox : ComboBox
		{
            /// <summary>
            /// Parallel to arColor; both arrays must have the same length, and the last entry is
            /// the transparent choice.
            /// </summary>
            private static string[] arText = {"黒","紅梅","桜色", "紅色", "海老茶", "亜麻色", "山吹色","黄水仙", "くちなし色",
												 "若苗色", "萌黄色", "常磐緑", "水色", "花田色", "藤紫", "かきつばた","墨色",
												 "ﾚｯﾄﾞ", "ｸﾞﾘｰﾝ", "ﾌﾞﾙｰ","ｲｴﾛｰ","ﾏｾﾞﾝﾀﾞ","ｼｱﾝ","白","透明"};
			private static Color[] arColor ={Color.FromArgb(255,  0,  0,  0),
											Color.FromArgb(255,241,130,137),
											Color.FromArgb(255,237,215,210),
											Color.FromArgb(255,191, 25, 67),
											Color.FromArgb(255,111, 46, 44),
											Color.FromArgb(255,199,166,129),
											Color.FromArgb(255,253,175, 35),
											Color.FromArgb(255,242,214,117),
											Color.FromArgb(255,255,217, 60),
											Color.FromArgb(255,197,208, 39),
											Color.FromArgb(255,133,165, 46),
											Color.FromArgb(255, 39,123, 46),
											Color.FromArgb(255,101,183,201),
											Color.FromArgb(255,  0,109,151),
											Color.FromArgb(255,150,120,183),
											Color.FromArgb(255,132, 61,131),
											Color.FromArgb(255,125,125,125),
											Color.FromArgb(255,255,  0,  0),
											Color.FromArgb(255,  0,255,  0),
											Color.FromArgb(255,  0,  0,255),
											Color.FromArgb(255,255,255,  0),
											Color.FromArgb(255,255,  0,255),
											Color.FromArgb(255,  0,255,255),
											Color.FromArgb(255,255,255,255),
											Color.Transparent};

			/// <summary>
			/// Owner-drawn list of background colours, filled from the two static arrays.
			/// </summary>
			public ColorComboBox()
			{
				this.DrawMode = DrawMode.OwnerDrawFixed;
				this.DropDownStyle = ComboBoxStyle.DropDownList;
				for ( int i = 0 ; i < arText.Length ; i++ )
				{
					ColorItem li = new ColorItem(arText[i], arColor[i]);
					Items.Add(li);
				}
			}

			protected override void OnDrawItem(DrawItemEventArgs e)
			{
				if ( e.Index < 0 ) return;

				e.DrawBackground();
				ColorItem li = (ColorItem)Items[e.Index];
				Brush bshColor = new SolidBrush(li.BackColor);
				// Draws a 50-pixel colour swatch, then the name at 60 pixels, centred vertically
				// in the item.
				e.Graphics.FillRectangle(bshColor, e.Bounds.X, e.Bounds.Y, 50, e.Bounds.Height);
				Font fontItem = new Font(this.Font, this.Font.Style);
                bshColor.Dispose();

			    bshColor = new SolidBrush(e.ForeColor);
                float s = (e.Bounds.Height - e.Graphics.MeasureString(li.Text, fontItem).Height) / 2.0f;
                e.Graphics.DrawString(li.Text, fontItem, bshColor, e.Bounds.X + 60, (e.Bounds.Y + s));
                fontItem.Dispose();
                bshColor.Dispose();
            }
		}
	}
}
