using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using M500.api;
using Xunit;

public class M500apiTests
{
	// A fresh device: its input folder holds one card, the example card's front, a stripe and a back.
	static CM500api Open(string strMag, Bitmap bmBack = null)
	{
		string strDir = Path.Combine(Path.GetTempPath(), "m500-test-" + Guid.NewGuid().ToString("N"));
		string strCard = Path.Combine(strDir, "card1");
		Directory.CreateDirectory(strCard);
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.png"), Path.Combine(strCard, "front.png"));
		if (strMag != null)
		{
			File.WriteAllText(Path.Combine(strCard, "mag.txt"), strMag);
		}
		bmBack?.Save(Path.Combine(strCard, "back.png"), ImageFormat.Png);
		Environment.SetEnvironmentVariable("M500_INPUT_DIR", strDir);
		CM500api api = new CM500api();
		Assert.Equal(0, api.Init());
		return api;
	}

	static void Scan(CM500api api)
	{
		ManualResetEvent scanned = new ManualResetEvent(false);
		// The Update calls below run only after the callback reports stage 21. The 30-second bound
		// makes a lost callback fail the test instead of hanging it.
		api.RegCB(iStage => { if (iStage == 21) scanned.Set(); });
		api.GuiScan();
		Assert.True(scanned.WaitOne(TimeSpan.FromSeconds(30)));
		api.UpdateRgb();
		api.UpdateBcData();
		api.UpdateMag();
	}

	[Fact]
	public void Scan_gives_the_cards_image_barcode_and_stripe()
	{
		CM500api api = Open("%B123456^DOE/JANE^2501?\n;123456=2501?\n");
		Scan(api);
		// Blue must beat red by more than 30 at this pixel, which a red-blue channel swap would
		// break.
		Color photo = api.m_Images.m_RgbFrBmp.GetPixel(300, 370);
		Assert.True(photo.B > photo.R + 30);
		Assert.Equal("PDF ", api.Bc2dSymbol());
		Assert.StartsWith("ANSI 636000090002DL", api.Bc2dString());
		Assert.Equal("%B123456^DOE/JANE^2501?", api.MagStripeStr(1));
		Assert.Equal(1, api.MagStripeDetected());
		Assert.Equal(new[] { 1, 1, 0, -2 }, new[] { api.MagSta(1), api.MagSta(2), api.MagSta(3), api.MagSta(4) });
		api.Close();
	}

	[Fact]
	public void A_code128_on_the_back_is_read_beside_the_pdf417_on_the_front()
	{
		// code128.png: "DL123456789", made with zint -b 20 --notext, stretched over the card's back.
		using (Bitmap bmBack = new Bitmap(940, 590))
		using (Graphics g = Graphics.FromImage(bmBack))
		using (Image code = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code128.png")))
		{
			g.Clear(Color.White);
			// Nearest-neighbour scaling keeps the bar edges sharp when the code is stretched. The
			// x offset centres it: 101 + 738 + 101 = 940.
			g.InterpolationMode = InterpolationMode.NearestNeighbor;
			g.DrawImage(code, 101, 150, 738, 300);
			CM500api api = Open(null, bmBack);
			Scan(api);
			Assert.Equal("DL123456789", api.Bc1dString());
			Assert.StartsWith("ANSI 636000090002DL", api.Bc2dString());
			api.Close();
		}
	}

	[Fact]
	public void A_misread_track_makes_the_stripe_invalid()
	{
		// Track 1 lacks its closing '?', unlike the first test, and that alone turns both its
		// status and the detection result into -1.
		CM500api api = Open("%B123456^DOE/JANE^2501\n;123456=2501?\n");
		Scan(api);
		Assert.True(api.MagStripeError(1));
		Assert.Equal(-1, api.MagSta(1));
		Assert.Equal(-1, api.MagStripeDetected());
		api.Close();
	}

	[Fact]
	public void ReParseBC_reads_a_24bpp_bitmap_and_refuses_other_formats()
	{
		CM500api api = Open(null);
		using (Bitmap bmPng = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.png")))
		using (Bitmap bm24 = bmPng.Clone(new Rectangle(0, 0, bmPng.Width, bmPng.Height), PixelFormat.Format24bppRgb))
		using (Bitmap bm32 = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
		{
			// Only 24bpp is read; the PNG is cloned to 24bpp, and a 32bpp bitmap gives -1.
			Assert.Equal(-1, api.ReParseBC(bm32));
			Assert.Equal(1, api.ReParseBC(bm24));
		}
		Assert.StartsWith("ANSI 636000090002DL", api.Bc2dString());
	}

	[Fact]
	public void Parameters_persist_and_a_short_serial_is_lifted()
	{
		CM500api api = Open(null);
		Assert.True(api.SetUserU32(1234));
		Assert.Equal(1234, api.GetUserU32());
		api.GetVer(out M500_VER ver);
		// The serial is lifted by adding 5000000000, so a stored 42 reads back as 5000000042.
		Assert.Equal(5000000000UL + api.m_M500Par.EsSerNum, ver.EsSerNum);
		Assert.Equal(3, ver.ApiMajor);
	}

	[Fact]
	public void White_calibration_flags_each_value_out_of_range()
	{
		// No Init: the calibration check reads only the arrays set here.
		CM500api api = new CM500api();
		// A baseline that passes every check. Raw is 10 × 200, then 13 × 100, then 2 × 0;
		// corrected is 5 × 220, then 20 × 10. Both flag words are 0.
		for (int ii = 0; ii < 25; ++ii)
		{
			api.m_CCD.RawResp[6, CM500api.CCD_WC + ii] = (byte)(ii < 10 ? 200 : ii < 23 ? 100 : 0);
			api.m_CCD.CorResp[6, CM500api.CCD_WC + ii] = (byte)(ii < 5 ? 220 : 10);
		}
		WC_DAT wc = api.WcUpdateDat();
		Assert.Equal(new[] { 0, 0 }, new[] { wc.RawOK, wc.CorOK });

		api.m_CCD.RawResp[6, CM500api.CCD_WC + 4] = 100;	// front red peak low, so also unbalanced
		api.m_CCD.RawResp[6, CM500api.CCD_WC + 24] = 30;	// dust on red
		api.m_CCD.CorResp[6, CM500api.CCD_WC + 3] = 100;	// IR average low
		wc = api.WcUpdateDat();
		// Each failed check sets its own bit, so the two raw changes combine into three bits.
		Assert.Equal(0x1 | 0x8 | 0x80, wc.RawOK);
		Assert.Equal(0x2, wc.CorOK);
	}
}
