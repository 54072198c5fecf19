// Scans one card on the M500 and prints what it read: initialise, register for the scan stages,
// start the scan, then pull the colour images and the barcode.
using System;
using System.Drawing.Imaging;
using System.Threading;
using M500.api;

class Program
{
	const int STAGE_END = 21;

	static int Main(string[] args)
	{
		CM500api api = new CM500api();
		if (api.Init() != 0)
		{
			Console.WriteLine("Init failed: " + api.m_strError);
			return 1;
		}
		ManualResetEvent scanned = new ManualResetEvent(false);
		api.RegCB(iStage =>
		{
			Console.WriteLine("stage " + iStage);
			if (iStage == STAGE_END)
			{
				scanned.Set();
			}
		});
		Console.WriteLine("Insert a card");
		api.GuiScan();
		if (!scanned.WaitOne(TimeSpan.FromSeconds(30)))
		{
			Console.WriteLine("No card was scanned");
			api.Close();
			return 1;
		}
		api.UpdateRgb();
		api.UpdateBcData();
		string strOut = args.Length > 0 ? args[0] : "m500-front.png";
		api.m_Images.m_RgbFrBmp.Save(strOut, ImageFormat.Png);
		Console.WriteLine("Front image: " + strOut + " (" + api.m_Images.m_RgbFrBmp.Width + "x" + api.m_Images.m_RgbFrBmp.Height + ")");
		Console.WriteLine("Barcode: " + api.Bc2dSymbol() + " " + api.Bc2dString().Length + " bytes");
		Console.WriteLine(api.Bc2dString());
		api.Close();
		return 0;
	}
}
