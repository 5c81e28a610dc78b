/*
 * Drives the FGPhoto2 form end to end, each test on its own STA thread through Ui, with input
 * built by Args: one plain-colour PNG per photo, listed in a Shift_JIS text file. The tests read
 * the form's private collagebmp field by reflection and map every pixel back to a photo index
 * through the colours table, so layouts are compared as index arrays. Message boxes are answered
 * by Answer, which must be armed before the click that opens them. Tests run one at a time because
 * Environment.ExitCode and the output file are checked across steps; tests that save reset
 * ExitCode to 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FGPhoto2.Tests
{
	public class FGPhoto2Tests
	{
		/// <summary>
		/// Photo i is filled with colours[i], so Photo can turn a pixel back into i; Args therefore
		/// handles at most 14 photos, the count the strip test uses.
		/// </summary>
		static readonly Color[] colours = {
			Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta, Color.Cyan, Color.Maroon,
			Color.Green, Color.Navy, Color.Olive, Color.Purple, Color.Teal, Color.Orange, Color.Brown };
		/// <summary>
		/// Each test gets its own folder, and the non-ASCII prefix puts non-ASCII characters into
		/// every path written to the Shift_JIS list.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "写真" + Guid.NewGuid().ToString("N"));
		string OutPng { get { return Path.Combine(dir, "out.png"); } }

		// Each test runs on a thread of its own, so the modal loops and Application.Exit of one
		// test do not reach another, and it leaves no form open, even when it fails.
		static void Ui(Action body)
		{
			// The exception is caught on the UI thread and rethrown here as the inner exception,
			// so a failed assertion still fails the test.
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try { body(); }
				catch (Exception e) { error = e; }
				// This runs after the catch, so forms are disposed whether or not the body threw.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					form.Dispose();
			});
			// As a background thread, a body that hangs past the timeout does not keep the process
			// alive.
			thread.IsBackground = true;
			// Windows Forms expects a single-threaded apartment for its controls and message
			// boxes.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(thread.Join(60000), "the test did not finish");
			if (error != null)
				throw new Exception("on the UI thread", error);
		}

		// The arguments that the host program gives: the PNG to write and a Shift_JIS list of
		// image paths, each photo a plain colour so that it can be told apart.
		string[] Args(int count, params string[] extra)
		{
			Directory.CreateDirectory(dir);
			List<string> lines = new List<string>();
			for (int i = 0; i < count; i++)
			{
				lines.Add(Path.Combine(dir, i + ".png"));
				// Photo i is (40 + i) by 30 pixels, so no two photos share a size.
				using (Bitmap photo = new Bitmap(40 + i, 30))
				{
					using (Graphics g = Graphics.FromImage(photo))
						g.Clear(colours[i]);
					photo.Save(lines[i], ImageFormat.Png);
				}
			}
			// Extra lines follow the photos; a test can pass a path that is not an image.
			lines.AddRange(extra);
			string list = Path.Combine(dir, "list.txt");
			File.WriteAllLines(list, lines, Encoding.GetEncoding("shift_jis"));
			// The output PNG comes first and the list second; the output is only written when a
			// test answers Yes to saving.
			return new[] { OutPng, list };
		}

		FGPhoto2 Open(int count)
		{
			FGPhoto2 form = new FGPhoto2(Args(count));
			form.Show();
			// Pumps pending messages so the layout, the thumbnails and the collage are drawn
			// before any assertion.
			Application.DoEvents();
			return form;
		}

		static T Find<T>(Form form, string name) where T : Control
		{
			// The search goes through nested containers; with no match, [0] throws.
			return (T)form.Controls.Find(name, true)[0];
		}

		static void Click(Form form, string name)
		{
			Find<Button>(form, name).PerformClick();
		}

		// Clicks the button of the next MessageBox, from inside its modal loop.
		static void Answer(string button)
		{
			// The timer ticks inside the message box's modal loop, because that loop keeps pumping
			// this thread's messages. It must be started before the click that shows the box,
			// since that click does not return until the box is answered.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				foreach (Form box in Application.OpenForms)
					foreach (Control c in box.Controls)
						if (c is Button && c.Text == button)
						{
							// Disposed before clicking, so a later tick cannot press a button in
							// some other dialog.
							timer.Dispose();
							((Button)c).PerformClick();
							return;
						}
			};
			timer.Start();
		}

		static Bitmap Collage(FGPhoto2 form)
		{
			// Returns the form's own bitmap, not a copy, so callers must not dispose it.
			return (Bitmap)typeof(FGPhoto2).GetField("collagebmp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		static int[] Pixels(Bitmap bmp)
		{
			// Asking for Format32bppArgb gives four bytes per pixel with no row padding, so pixel
			// (x, y) lands at index y * Width + x.
			BitmapData data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			int[] argb = new int[bmp.Width * bmp.Height];
			Marshal.Copy(data.Scan0, argb, 0, argb.Length);
			bmp.UnlockBits(data);
			return argb;
		}

		// The photo whose colour the pixel has, or -1 for none.
		static int Photo(Color pixel)
		{
			// The whole ARGB value must match, so a blended or half-transparent pixel gives -1.
			return Array.FindIndex(colours, c => c.ToArgb() == pixel.ToArgb());
		}

		// The photo at each pixel. libgdiplus rounds half-transparent pixels anew at each
		// LockBits, so layouts are compared by these.
		static int[] Photos(Bitmap bmp)
		{
			return Pixels(bmp).Select(p => Photo(Color.FromArgb(p))).ToArray();
		}

		// The photo at the centre of each cell of a rows by columns grid over the bitmap.
		static int[] Cells(Bitmap bmp, int rows, int columns)
		{
			int[] cells = new int[rows * columns];
			// On a 960 by 540 bitmap with 2 rows and 3 columns, cell 4 (row 1, column 1) is
			// sampled at x = 320 + 160 = 480, y = 270 + 135 = 405.
			for (int i = 0; i < cells.Length; i++)
				cells[i] = Photo(bmp.GetPixel(bmp.Width / columns * (i % columns) + bmp.Width / columns / 2,
					bmp.Height / rows * (i / columns) + bmp.Height / rows / 2));
			return cells;
		}

		static int[] Order(FGPhoto2 form)
		{
			// Item texts carry the generated file names, so "3.png" reads back as photo 3.
			return Find<FGPhoto2.ListBoxEx>(form, "listboxPhoto").Items.Cast<FGPhoto2.ImageItem>()
				.Select(item => int.Parse(Path.GetFileNameWithoutExtension(item.Text))).ToArray();
		}

		[Fact]
		public void LoadMakesThumbnailsAndDrawsTheTiles()
		{
			Ui(() =>
			{
				string[] args = Args(7);
				FGPhoto2 form;
				// A read-only photo still loads. Root may write to any file, so another reader that
				// shares it only for reading bars the writing too.
				string photo = Path.Combine(dir, "0.png");
				// The read-only attribute alone does not stop a root user from writing, so the
				// stream shared only for reading, open while the constructor runs, also blocks
				// write access.
				File.SetAttributes(photo, FileAttributes.ReadOnly);
				using (new FileStream(photo, FileMode.Open, FileAccess.Read, FileShare.Read))
					form = new FGPhoto2(args);
				form.Show();
				Application.DoEvents();
				FGPhoto2.ListBoxEx strip = Find<FGPhoto2.ListBoxEx>(form, "listboxPhoto");
				Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, Order(form));
				for (int i = 0; i < 7; i++)
					Assert.Equal(i, Photo(((Bitmap)((FGPhoto2.ImageItem)strip.Items[i]).Image).GetPixel(55, 55)));
				// Six cells take photos 0 to 5; photo 6 is in the strip but not in the collage.
				Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Cells(Collage(form), 2, 3));
			});
		}

		[Fact]
		public void AFileThatIsNoImageEndsWithoutAWindow()
		{
			Ui(() =>
			{
				string text = Path.Combine(dir, "note.png");
				string[] args = Args(2, text);
				File.WriteAllText(text, "no image");
				// Main blocks in the error message box, so the answer is armed first; Main is not
				// public and is called by reflection.
				Answer("OK");
				// Main returns only when the message was answered and no window was run.
				typeof(FGPhoto2).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
				Assert.Empty(Application.OpenForms);
			});
		}

		[Fact]
		public void TilesLeaveCellsEmptyOrRepeatThePhotos()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(4);
				// Four photos in six cells leave the last two empty.
				Assert.Equal(new[] { 0, 1, 2, 3, -1, -1 }, Cells(Collage(form), 2, 3));
				Find<CheckBox>(form, "checkBoxSame").CheckState = CheckState.Checked;
				// With the box checked, the empty cells repeat the photos from the start.
				Assert.Equal(new[] { 0, 1, 2, 3, 0, 1 }, Cells(Collage(form), 2, 3));
				// One column makes the grid 2 by 1.
				Find<NumericUpDown>(form, "numericUpDownYoko").Value = 1;
				Assert.Equal(new[] { 0, 1 }, Cells(Collage(form), 2, 1));
			});
		}

		[Fact]
		public void MosaicCoversTheViewWithEachPhotoOnce()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(7);
				Find<ComboBox>(form, "comboBoxKind").SelectedIndex = 1;
				// No pixel has alpha 0, so the mosaic leaves no gap.
				Assert.DoesNotContain(0, Pixels(Collage(form)).Select(p => p >> 24));
				int[] photos = Photos(Collage(form));
				for (int photo = 0; photo < 7; photo++)
				{
					int[] at = Enumerable.Range(0, photos.Length).Where(i => photos[i] == photo).ToArray();
					// 960 is the default view width. A photo's pixel count equals its bounding
					// box's width times its height only if it forms one solid rectangle.
					int width = at.Max(i => i % 960) - at.Min(i => i % 960) + 1;
					Assert.Equal(width * (at.Last() / 960 - at.First() / 960 + 1), at.Length);
				}
				// The layout is random, so up to ten clicks are allowed before it must differ.
				for (int i = 0; i < 10 && photos.SequenceEqual(Photos(Collage(form))); i++)
					Click(form, "buttonLayout");
				Assert.NotEqual(photos, Photos(Collage(form)));
			});
		}

		[Fact]
		public void RandomLayoutScattersOnTheBackgroundWithAShadow()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(5);
				Find<ComboBox>(form, "comboBoxKind").SelectedIndex = 2;
				int[] plain = Photos(Collage(form));
				Click(form, "buttonLayout");
				Assert.NotEqual(plain, Photos(Collage(form)));
				// Counts pixels whose alpha is neither 0 nor 255, which are the shadow's soft
				// edges.
				Func<int> shadow = () => Pixels(Collage(form)).Count(p => (p >> 24 & 255) % 255 != 0);
				int none = shadow();
				Find<CheckBox>(form, "checkBoxShadow").CheckState = CheckState.Checked;
				int narrow = shadow();
				TrackBar width = Find<TrackBar>(form, "trackBarShadow");
				width.Value = 10;
				// Setting Value does not raise Scroll, so OnScroll is invoked to apply the new
				// width.
				typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(width, new object[] { EventArgs.Empty });
				Assert.InRange(none, 0, narrow - 1);
				Assert.InRange(shadow(), narrow + 1, int.MaxValue);
				Find<ComboBox>(form, "comboBoxColor").SelectedIndex = 0;
				Answer("Yes");
				form.Close();
				using (Bitmap saved = new Bitmap(OutPng))
					Assert.Equal(Color.Black.ToArgb(), saved.GetPixel(0, 0).ToArgb());
				Environment.ExitCode = 0;
			});
		}

		[Fact]
		public void EachAspectRatioGivesItsViewSize()
		{
			Size[] sizes = { new Size(960, 540), new Size(540, 960), new Size(800, 600), new Size(600, 800) };
			for (int aspect = 0; aspect < 4; aspect++)
				Ui(() =>
				{
					FGPhoto2 form = Open(3);
					Find<ComboBox>(form, "comboBoxAspect").SelectedIndex = aspect;
					Answer("Yes");
					form.Close();
					using (Bitmap saved = new Bitmap(OutPng))
						Assert.Equal(sizes[aspect], saved.Size);
				});
			Environment.ExitCode = 0;
		}

		[Fact]
		public void ShuffleChangesTheOrderAndTheCollage()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(8);
				Click(form, "buttonShuffle");
				int[] order = Order(form);
				// A shuffle landing on the original order would fail this, with odds of 1 in
				// 40320.
				Assert.NotEqual(Enumerable.Range(0, 8), order);
				// Sorting gives 0 to 7 again, so nothing was lost or duplicated.
				Assert.Equal(Enumerable.Range(0, 8), order.OrderBy(i => i));
				Assert.Equal(order.Take(6), Cells(Collage(form), 2, 3));
			});
		}

		[Fact]
		public void DeleteAsksAndStopsAtTwoPhotos()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(4);
				FGPhoto2.ListBoxEx strip = Find<FGPhoto2.ListBoxEx>(form, "listboxPhoto");
				// With nothing selected, the click shows no message; a message box here would
				// block the test.
				Click(form, "buttonDelete");
				strip.SelectedIndex = 1;
				Answer("No");
				Click(form, "buttonDelete");
				Assert.Equal(new[] { 0, 1, 2, 3 }, Order(form));
				Answer("Yes");
				Click(form, "buttonDelete");
				Assert.Equal(new[] { 0, 2, 3 }, Order(form));
				Assert.Equal(new[] { 0, 2, 3, -1, -1, -1 }, Cells(Collage(form), 2, 3));
				strip.SelectedIndex = 0;
				Answer("Yes");
				Click(form, "buttonDelete");
				Assert.Equal(new[] { 2, 3 }, Order(form));
				// At two photos, delete is disabled.
				Assert.False(Find<Button>(form, "buttonDelete").Enabled);
			});
		}

		[Fact]
		public void TheStripScrollsOnePhotoAStepUpToItsEnds()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(14);
				FGPhoto2.ListBoxEx strip = Find<FGPhoto2.ListBoxEx>(form, "listboxPhoto");
				Button left = Find<Button>(form, "buttonLeft"), right = Find<Button>(form, "buttonRight");
				Assert.False(left.Enabled);
				int steps = 0;
				// The limit of 14 stops the loop if right never becomes disabled.
				for (; right.Enabled && steps < 14; steps++)
				{
					right.PerformClick();
					Assert.Equal(steps + 1, strip.TopIndex);
				}
				// At the far end, the last visible column holds the last of the 14 photos.
				Assert.Equal(14, strip.TopIndex + strip.ClientSize.Width / strip.ColumnWidth);
				left.PerformClick();
				Assert.Equal(steps - 1, strip.TopIndex);
				Assert.True(right.Enabled);
			});
		}

		[Fact]
		public void DraggingAThumbnailOntoAnotherSwapsThem()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(6);
				FGPhoto2.ListBoxEx strip = Find<FGPhoto2.ListBoxEx>(form, "listboxPhoto");
				Point from = strip.PointToScreen(new Point(60, 60)), to = strip.PointToScreen(new Point(420, 60));
				// xdotool moves the real pointer; the first 20-pixel move starts the drag, and the
				// pauses let each step be handled.
				Process mouse = Process.Start("xdotool", string.Format(
					"mousemove {0} {1} sleep 0.3 mousedown 1 sleep 0.3 mousemove {2} {1} sleep 0.3 mousemove {3} {1} sleep 0.3 mousemove {4} {1} sleep 0.3 mouseup 1 sleep 0.3",
					from.X, from.Y, from.X + 20, to.X - 20, to.X));
				// Messages are pumped while xdotool runs, or the form would never see the mouse
				// events.
				while (!mouse.HasExited)
					Application.DoEvents();
				Application.DoEvents();
				Assert.Equal(new[] { 3, 1, 2, 0, 4, 5 }, Order(form));
				Assert.Equal(new[] { 3, 1, 2, 0, 4, 5 }, Cells(Collage(form), 2, 3));
			});
		}

		[Fact]
		public void FinishAsksToSaveAndSetsTheExitCode()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(3);
				Answer("Cancel");
				Click(form, "buttonExit");
				// Cancel keeps the form open.
				Assert.True(form.Visible);
				Answer("No");
				form.Close();
				// No closes without writing the PNG or changing the exit code.
				Assert.False(File.Exists(OutPng));
				Assert.Equal(0, Environment.ExitCode);
				form = Open(3);
				Answer("Yes");
				Click(form, "buttonExit");
				// Saving through Yes sets the exit code to 1.
				Assert.Equal(1, Environment.ExitCode);
				Environment.ExitCode = 0;
				using (Bitmap saved = new Bitmap(OutPng))
					Assert.Equal(new[] { 0, 1, 2, -1, -1, -1 }, Cells(saved, 2, 3));
			});
		}

		[Fact]
		public void ThePreviewFitsTheCollageInADashedFrameOnACheckerboard()
		{
			Ui(() =>
			{
				FGPhoto2 form = Open(6);
				PictureBox canvas = Find<PictureBox>(form, "pictureBoxCanvas");
				Bitmap shown = new Bitmap(canvas.Width, canvas.Height);
				canvas.DrawToBitmap(shown, new Rectangle(Point.Empty, shown.Size));
				int[] pixels = Pixels(shown);
				int[] board = { Color.LightGray.ToArgb(), Color.White.ToArgb() };
				// The top row shows only the two checkerboard colours.
				Assert.Equal(board, pixels.Take(canvas.Width).Distinct().OrderBy(p => p));
				int[] frame = Enumerable.Range(0, pixels.Length).Where(i => !board.Contains(pixels[i])).ToArray();
				Rectangle box = Rectangle.FromLTRB(frame.Min(i => i % canvas.Width), frame.First() / canvas.Width,
					frame.Max(i => i % canvas.Width) + 1, frame.Last() / canvas.Width + 1);
				Assert.InRange(Math.Min(box.Left, box.Top), 8, 10);
				// Requires |W * 540 - H * 960| <= 2880, so the width is within about 5.3 pixels of
				// 16:9 for its height.
				Assert.InRange(box.Width * 540 - box.Height * 960, -3 * 960, 3 * 960);
				Assert.Contains(Color.Black.ToArgb(), Enumerable.Range(box.Top, box.Height).Select(y => shown.GetPixel(box.Left, y).ToArgb()));
				// One sixth across and one quarter down is the centre of the first cell, which
				// shows photo 0.
				Assert.Equal(0, Photo(shown.GetPixel(box.Left + box.Width / 6, box.Top + box.Height / 4)));
			});
		}
	}
}
