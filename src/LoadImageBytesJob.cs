/*
 * Decodes one depth frame and one color frame from numbered tar archives into fixed-size raw pixel
 * buffers. ThreadFunction reads the frame number from argument1 and uses sentinel to pick one of
 * five buffer pairs. It then calls LoadImageFromTar for depth (argument2) and then for color
 * (argument1). Each call leaves the entry's encoded bytes in a MemoryStream, which is decoded as a
 * Bitmap, rotated 180 degrees and copied into the chosen buffer. One FileStream per kind stays
 * open and is replaced only when a frame falls in a different archive, so tarPath and the position
 * and size tables must be set before the first run.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public class LoadImageBytesJob : ThreadedJob {

	// On receipt of a string (image file path), load image from tar, rotate it, convert to byte array.

	private const int frameNumberDigits = 6;

	/// <summary>
	/// A color frame is 640*480*3 = 921,600 bytes and a depth frame is 640*480*4 = 1,228,800 bytes;
	/// 640*3 = 1920 is a multiple of four, so a 640-wide 24-bit bitmap has no row padding.
	/// </summary>
	public const int frameWidth = 640;
	public const int frameHeight = 480;

	/// <summary>
	/// Frames per archive: frames 1 to 5000 fall in archive 005000, frames 5001 to 10000 in 010000,
	/// and so on.
	/// </summary>
	public const int tarColorFileCount = 5000;
	public const int tarDepthFileCount = 5000;

	/// <summary>
	/// After a run these point at the buffer pair that run filled, which is where the decoded
	/// pixels are left.
	/// </summary>
	public byte[] colorImageBytes = null;
	public byte[] depthImageBytes = null;

	public byte[] colorBytes0 = new byte[frameWidth*frameHeight*3];
	public byte[] colorBytes1 = new byte[frameWidth*frameHeight*3];
	public byte[] colorBytes2 = new byte[frameWidth*frameHeight*3];
	public byte[] colorBytes3 = new byte[frameWidth*frameHeight*3];
	public byte[] colorBytes4 = new byte[frameWidth*frameHeight*3];

	public byte[] depthBytes0 = new byte[frameWidth*frameHeight*4];
	public byte[] depthBytes1 = new byte[frameWidth*frameHeight*4];
	public byte[] depthBytes2 = new byte[frameWidth*frameHeight*4];
	public byte[] depthBytes3 = new byte[frameWidth*frameHeight*4];
	public byte[] depthBytes4 = new byte[frameWidth*frameHeight*4];

	/// <summary>
	/// Byte offsets and lengths of entries inside the archives; color is indexed by frame minus one
	/// and depth by (frame minus one) / 2, so frames 1 and 2 share depth entry 0.
	/// </summary>
	public long[] colorFilePosition = null;
	public long[] colorFileSize = null;
	public long[] depthFilePosition = null;
	public long[] depthFileSize = null;

	/// <summary>
	/// Thirteen zeros match no name AddZeros returns for these frame numbers, so the first call,
	/// and any call after a failed open, tries to open an archive.
	/// </summary>
	private string currentlyLoadedColorTar = "0000000000000";
	private string currentlyLoadedDepthTar = "0000000000000";
	
	public string tarPath = null;

	private FileStream tarColorStream = null;
	private FileStream tarDepthStream = null;
	
	private MemoryStream colorBufferedStream = null;
	private MemoryStream depthBufferedStream = null;
	
	private byte[] encodedBytes;

	/// <summary>
	/// Values 0 to 4 select a buffer pair; any other value leaves colorImageBytes and
	/// depthImageBytes where the previous run left them.
	/// </summary>
	public int sentinel = 0;

	public Bitmap depthBitmap = null;
	public Bitmap colorBitmap = null;
	public BitmapData depthBmpData = null;
	public BitmapData colorBmpData = null;

	public bool depthImage = false;
	public bool loadFromTar = false;

	public bool decodeJPG = false;
	public bool decodePNG = false;
	public bool twoThreads = false;

	public float execTime = 0;

	protected override void ThreadFunction(string argument1, string argument2)
	{
		// The frame number is read from the six characters at offset 8 of argument1; a name of 14
		// characters or fewer, or one with non-numeric characters there, keeps the default of 1.
		int imageIndex = 1;
		if (argument1.Length > 8+frameNumberDigits) 
		{
			try 
			{
				imageIndex = Int32.Parse(argument1.Substring (8, frameNumberDigits));
			} 
			catch(FormatException error) 
			{
				print(argument1 + " " + error);
			}
		}

		// switch-case used in lieu of array for memory space assignments
		switch(sentinel)
		{
		case 0: 
		{
				colorImageBytes = colorBytes0;
				depthImageBytes = depthBytes0;
				break;
		}
		case 1: 
		{
				colorImageBytes = colorBytes1;
				depthImageBytes = depthBytes1;
				break;
		}
		case 2: 
		{
				colorImageBytes = colorBytes2;
				depthImageBytes = depthBytes2;
				break;
		}
		case 3: 
		{
				colorImageBytes = colorBytes3;
				depthImageBytes = depthBytes3;
				break;
		}
		case 4: 
		{
				colorImageBytes = colorBytes4;
				depthImageBytes = depthBytes4;
				break;
		}
		}


		// Depth is loaded first; if it fails the method returns before the color frame is touched.
		LoadImageFromTar(argument2, imageIndex, true);

		try 
		{
			// If decoding throws ArgumentException, depthBitmap keeps the null left by the
			// previous run, and the check below returns.
			depthBitmap = new Bitmap(depthBufferedStream);
		}
		catch (ArgumentException exception)
		{
			print(exception);
		}

		if (depthBitmap == null) 
		{
			print ("Unable to load " + argument2 + "!");
			return;
		}
		
		// The bitmap is rotated before LockBits, so the copied bytes are in rotated order; exactly
		// depthImageBytes.Length bytes are copied from Scan0.
		depthBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
		depthBmpData = depthBitmap.LockBits( new Rectangle(0, 0, depthBitmap.Width, depthBitmap.Height), ImageLockMode.ReadOnly, depthBitmap.PixelFormat);
		Marshal.Copy(depthBmpData.Scan0, depthImageBytes, 0, depthImageBytes.Length);
		depthBitmap.UnlockBits(depthBmpData);
		
		// Clearing the field makes the null check on the next run reflect only that run's decode.
		depthBmpData = null;
		depthBitmap.Dispose();
		depthBitmap = null;

		LoadImageFromTar(argument1, imageIndex, false);
		try 
		{
			colorBitmap = new Bitmap(colorBufferedStream);
		}
		catch (ArgumentException exception)
		{
			print(exception);
		}

		if (colorBitmap == null) 
		{
			print ("Unable to load " + argument1 + "!");
			return;
		}
		
		colorBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
		colorBmpData = colorBitmap.LockBits( new Rectangle(0, 0, colorBitmap.Width, colorBitmap.Height), ImageLockMode.ReadOnly, colorBitmap.PixelFormat);
		Marshal.Copy(colorBmpData.Scan0, colorImageBytes, 0, colorImageBytes.Length);
		colorBitmap.UnlockBits(colorBmpData);
		
		colorBmpData = null;
		colorBitmap.Dispose();
		colorBitmap = null;

		return; 
	}

	private void LoadImageFromTar(string imageName, int imageIndex, bool isDepthImage)
	{
		string currentlyLoadedTar;
		string newTar;

		if (isDepthImage)
		{
			currentlyLoadedTar = currentlyLoadedDepthTar;
		}
		else
		{
			currentlyLoadedTar = currentlyLoadedColorTar;
		}

		if (isDepthImage)
		{
			// The archive name is the frame number rounded up to a multiple of 5000 and padded to
			// six digits: frame 1 gives "005000", frame 5000 stays "005000" and frame 5001 gives
			// "010000".
			newTar = AddZeros(((imageIndex-1)/tarDepthFileCount + 1) * tarDepthFileCount);
		}
		else
		{
			newTar = AddZeros(((imageIndex-1)/tarColorFileCount + 1) * tarColorFileCount);
		}

		if (isDepthImage)
		{
			if (newTar != currentlyLoadedTar)
			{
				currentlyLoadedDepthTar = newTar;
				currentlyLoadedTar = "dep" + newTar + ".tar";

				try
				{
					if (tarDepthStream != null)
					{
						tarDepthStream.Dispose();
						tarDepthStream = null;
					}
					// tarPath is joined by plain concatenation, so it must include its trailing
					// separator.
					tarDepthStream = new System.IO.FileStream(tarPath + currentlyLoadedTar, FileMode.Open, FileAccess.Read);
				}
				catch (IOException error)
				{
					print (error);
					// FileNotFoundException is an IOException, so a missing archive also lands
					// here; the stream is left null, and resetting the name makes the next call
					// retry.
					currentlyLoadedDepthTar = "0000000000000";
				}
			}

			try
			{
				if (depthBufferedStream != null)
				{
					depthBufferedStream.Dispose();
					depthBufferedStream = null;
				}
			}
			catch (IOException error)
			{
				print (error);
			}

			encodedBytes = null;
			// An index past the end of depthFileSize throws IndexOutOfRangeException, which
			// nothing here catches.
			encodedBytes = new byte[depthFileSize[(imageIndex-1)/2]];

			// An archive that did not open leaves no buffered stream, so no bitmap is made.
			if (tarDepthStream == null)
			{
				return;
			}

			try
			{
				// .tar files contain 512 byte prefixes before every file, hence the seek function
				tarDepthStream.Seek(depthFilePosition[(imageIndex-1)/2], SeekOrigin.Begin);
				tarDepthStream.Read (encodedBytes, 0, encodedBytes.Length); 
			}
			catch (IOException error)
			{
				print (error);
			}
			
			// MemoryStream wraps encodedBytes without copying; the next call allocates a new array
			// instead of overwriting this one.
			depthBufferedStream = new System.IO.MemoryStream(encodedBytes);
			
		}
		else
		{
			if (newTar != currentlyLoadedTar)
			{
				currentlyLoadedColorTar = newTar;
				currentlyLoadedTar = "rgb" + newTar + ".tar";

				try
				{

					if (tarColorStream != null)
					{
						tarColorStream.Dispose();
						tarColorStream = null;
					}					
					tarColorStream = new System.IO.FileStream(tarPath + currentlyLoadedTar, FileMode.Open, FileAccess.Read);
				}
				catch (IOException error)
				{
					print (error);
					currentlyLoadedColorTar = "0000000000000";
				}
			}
			
			encodedBytes = null;
			encodedBytes = new byte[colorFileSize[(imageIndex-1)]];
			
			try 
			{
				// .tar files contain 512 byte prefixes before every file, hence the seek function
				if (tarColorStream != null)
				{
					tarColorStream.Seek(colorFilePosition[(imageIndex-1)], SeekOrigin.Begin);
					tarColorStream.Read (encodedBytes, 0, encodedBytes.Length); 
				}
			}
			catch (IOException error)
			{
				print (error);
			}	
			
			
			// Here the old stream is disposed after the read, and if no archive is open the method
			// returns with colorBufferedStream null.
			try
			{
				if (colorBufferedStream != null)
				{
					colorBufferedStream.Dispose();
					colorBufferedStream = null;
				}
			}
			catch (IOException error)
			{
				print (error);
			}

			if (tarColorStream == null)
			{
				return;
			}
			colorBufferedStream = new System.IO.MemoryStream(encodedBytes);
			
		}
	}

	string AddZeros(int number)
	{
		string str = number.ToString();

		// Leading zeros pad to six characters: 5000 has four digits, a difference of 2, which
		// gives "005000"; strings of six or more characters fall to the default, where the loop
		// does not run.
		switch (frameNumberDigits - str.Length)
		{
		case (0):
		{
				return String.Empty + str;
		}
		case (1):
		{
				return "0" + str;
		}	
		case (2):
		{
				return "00" + str;
		}	
		case (3):
		{
				return "000" + str;
		}	
		case (4):
		{
				return "0000" + str;
		}
		case (5):
		{
				return "00000" + str;
		}
		default:
		{
				while (str.Length < frameNumberDigits)
				{
					str = "0" + str;
				}
				return str;
		}
		}
	}
}
