/*
 * Loads a depth frame, a color frame or both, from numbered tar archives or from plain image
 * files, with public flags choosing the path. Without twoThreads both halves run; with it,
 * depthImage selects just one. For each half, decodePNG (depth) or decodeJPG (color) chooses
 * between decoding into a rotated pixel buffer and returning the encoded bytes as stored. When an
 * archive is open, LoadImageFromTar seeks to the entry but reads it only when that half is
 * decoded. Otherwise ThreadFunction does the raw read from the position it leaves.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public class LoadImageBytesJobSlow : ThreadedJob {

	// On receipt of a string (image file path), load image, rotate it, convert to byte array.
	
	private const int frameNumberDigits = 6;
	
	/// <summary>
	/// Buffer sizes for decoded frames; raw loads replace colorImageBytes or depthImageBytes with
	/// arrays sized to the encoded entry.
	/// </summary>
	private const int frameWidth = 640;
	private const int frameHeight = 480;
	
	public const int tarColorFileCount = 5000;
	public const int tarDepthFileCount = 5000;
	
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
	/// Entry offsets and lengths; color uses frame minus one and depth uses (frame minus one) / 2,
	/// so frames 3 and 4 share depth entry 1.
	/// </summary>
	public long[] colorFilePosition = null;
	public long[] colorFileSize = null;
	public long[] depthFilePosition = null;
	public long[] depthFileSize = null;
	
	/// <summary>
	/// Thirteen zeros never equal a six-digit archive name, so the first call opens an archive, and
	/// a failed open resets to this value.
	/// </summary>
	private string currentlyLoadedColorTar = "0000000000000";
	private string currentlyLoadedDepthTar = "0000000000000";
	
	public string tarPath = null;
	
	private FileStream tarColorStream = null;
	private FileStream tarDepthStream = null;
	
	private MemoryStream colorBufferedStream = null;
	private MemoryStream depthBufferedStream = null;
	
	private byte[] encodedBytes;
	
	public int sentinel = 0;
	
	public Bitmap depthBitmap = null;
	public Bitmap colorBitmap = null;
	public BitmapData depthBmpData = null;
	public BitmapData colorBmpData = null;
	
	/// <summary>
	/// depthImage only matters when twoThreads is set, where true selects the depth half and false
	/// the color half.
	/// </summary>
	public bool depthImage = false;
	public bool loadFromTar = false;
	
	/// <summary>
	/// decodeJPG governs the color half and decodePNG the depth half: set means decode into a pixel
	/// buffer, clear means return the encoded bytes.
	/// </summary>
	public bool decodeJPG = false;
	public bool decodePNG = false;
	public bool twoThreads = false;
	
	public float execTime = 0;
	
	protected override void ThreadFunction(string argument1, string argument2)
	{
		// The buffer pair is chosen only when decoding, because the raw paths assign new arrays
		// anyway.
		if (decodeJPG || decodePNG)
		{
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
		}

		if (depthImage || !twoThreads)
		{
			if (decodePNG)
			{
				if (loadFromTar)
				{
					// argument1 needs at least 14 characters, with digits at offsets 8 to 13;
					// otherwise Substring or Parse throws out of this method.
					LoadImageFromTar(argument2, Int32.Parse(argument1.Substring (8, frameNumberDigits)), true);

					try
					{
						// After any exception, depthBitmap stays null from the previous run's
						// reset, and the check below returns.
						depthBitmap = new Bitmap(depthBufferedStream);
					}
					catch(Exception E)
					{
						print (E);
					}
				}
				else
				{
					// Exceptions from a missing or unreadable file are not caught here.
					depthBitmap = new Bitmap(argument2);
				}

				if (depthBitmap == null) 
				{
					print ("Unable to load " + argument2 + "!");
					return;
				}
				
				// The bitmap is rotated 180 degrees before LockBits, then depthImageBytes.Length
				// bytes are copied from Scan0 into the selected buffer.
				depthBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
				depthBmpData = depthBitmap.LockBits( new Rectangle(0, 0, depthBitmap.Width, depthBitmap.Height), ImageLockMode.ReadOnly, depthBitmap.PixelFormat);
				Marshal.Copy(depthBmpData.Scan0, depthImageBytes, 0, depthImageBytes.Length);
				depthBitmap.UnlockBits(depthBmpData);
				
				depthBmpData = null;
				depthBitmap.Dispose();
				depthBitmap = null;
			}
			else
			{
				if (loadFromTar)
				{
					// With decodePNG clear, LoadImageFromTar only seeks, so the Read below starts
					// at the entry's first byte; the read depends on that seek coming first.
					int imageIndex = Int32.Parse(argument1.Substring (8, frameNumberDigits));
					LoadImageFromTar(argument2, imageIndex, true);
					depthImageBytes = null;
					// Sized to the encoded entry, so a 40,000-byte entry gives a 40,000-byte
					// array; with no archive open the read is skipped and the array stays
					// zero-filled.
					depthImageBytes = new byte[depthFileSize[(imageIndex-1)/2]];

					try
					{
						if ((tarDepthStream != null) && tarDepthStream.CanRead)
						{
							tarDepthStream.Read (depthImageBytes, 0, (int)depthFileSize[(imageIndex-1)/2]); 
						}
					}
					catch (IOException error)
					{
						print (error);
					}
				}
				else
				{
					// Plain file mode returns the whole encoded file, not pixels.
					depthImageBytes = File.ReadAllBytes(argument2);
				}
			}
		}
		
		if (!depthImage || !twoThreads)
		{
			if (decodeJPG)
			{
				if (loadFromTar)
				{
					// colorBufferedStream holds the entry read by LoadImageFromTar, or zeros when
					// no archive is open.
					LoadImageFromTar(argument1, Int32.Parse(argument1.Substring (8, frameNumberDigits)), false);
					colorBitmap = new Bitmap(colorBufferedStream);
				}
				else
				{
					colorBitmap = new Bitmap(argument1);
				}
				
				colorBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
				colorBmpData = colorBitmap.LockBits( new Rectangle(0, 0, colorBitmap.Width, colorBitmap.Height), ImageLockMode.ReadOnly, colorBitmap.PixelFormat);
				Marshal.Copy(colorBmpData.Scan0, colorImageBytes, 0, colorImageBytes.Length);
				colorBitmap.UnlockBits(colorBmpData);
				
				colorBmpData = null;
				colorBitmap.Dispose();
				colorBitmap = null;
			}
			else
			{
				if (loadFromTar)
				{
					// LoadImageFromTar leaves tarColorStream at the entry without reading it, so
					// the Read below takes colorFileSize[imageIndex-1] bytes from that position.
					int imageIndex = Int32.Parse(argument1.Substring (8, frameNumberDigits));
					LoadImageFromTar(argument1, imageIndex, false);
					colorImageBytes = null;
					colorImageBytes = new byte[colorFileSize[imageIndex-1]];
					try 
					{
						if ((tarColorStream != null) && tarColorStream.CanRead)
						{
							tarColorStream.Read (colorImageBytes, 0, (int)colorFileSize[imageIndex-1]); 
						}
					}
					catch (IOException error)
					{
						print (error);
					}
				}
				else
				{
					colorImageBytes = File.ReadAllBytes(argument1);
				}
				
			}
		}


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
			// Frame 7321 gives (7320/5000 + 1) * 5000 = 10000, padded to "010000".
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
				// Logs the frame number, then the new and previous archive names, on each depth
				// archive switch.
				print (imageIndex + " " + newTar + currentlyLoadedTar);
				
				currentlyLoadedDepthTar = newTar;
				currentlyLoadedTar = "dep" + newTar + ".tar";

				try
				{
					if (tarDepthStream != null)
					{
						tarDepthStream.Dispose();
						tarDepthStream = null;
					}
					tarDepthStream = new System.IO.FileStream(tarPath + currentlyLoadedTar, FileMode.Open, FileAccess.Read);
					
				}
				catch (IOException error)
				{
					print (error);
					// The stream stays null after a failed open, and resetting the name makes the
					// next call retry.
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
			// This array is allocated even in raw mode, where it stays zero-filled.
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
				
				// Only decodePNG reads here; otherwise the stream is left at the entry's start for
				// the raw read in ThreadFunction.
				if (decodePNG)
				{
					tarDepthStream.Read (encodedBytes, 0, encodedBytes.Length); 
				}
			}
			catch (IOException error)
			{
				print (error);
			}
			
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
				// Same split as depth: with decodeJPG off, only the seek is done here and the raw
				// read is left to the caller.
				if (tarColorStream != null)
				{
					tarColorStream.Seek(colorFilePosition[(imageIndex-1)], SeekOrigin.Begin);
					if (decodeJPG)
					{
						tarColorStream.Read (encodedBytes, 0, encodedBytes.Length); 
					}
				}
			}
			catch (IOException error)
			{
				print (error);
			}	
			
			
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
			
			// This stream is built even when tarColorStream is null, and then it wraps a
			// zero-filled array of the entry's size.
			colorBufferedStream = new System.IO.MemoryStream(encodedBytes);
			
		}
	}
	
	string AddZeros(int number)
	{
		string str = number.ToString();
		
		// Pads with leading zeros to six characters: 5000 gives "005000", and strings already six
		// or longer come back unchanged from the default branch.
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
