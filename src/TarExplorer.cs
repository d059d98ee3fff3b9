/*
 * Indexes a tar archive by recording each file entry's data offset and size, then reads one
 * entry's bytes straight from the archive into a texture set on a material. ExtractTarByEntry must
 * run first, since readImage relies on the offsets and sizes it fills in.
 */
using UnityEngine;

using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Tar;

//	extrating file using tarfile

public class TarExplorer {
    private long currentPosition = 0;
	public const int fileCount = 59548;
    private long[] filePosition = new long[fileCount];
	private long[] fileSize = new long[fileCount];
    public Texture2D imageTexture;
	public TarExplorer()
	{
	}
    public void ExtractTarByEntry(string tarFileName, string targetDir)
    {
        using (Stream inStream = new FileStream(tarFileName, FileMode.Open, FileAccess.Read))
        {
            TarInputStream tarIn = new TarInputStream(inStream);
            TarEntry tarEntry;
            int count = 0;
            while ((tarEntry = tarIn.GetNextEntry()) != null)
            {
                // A directory entry is a header with no data.
                if (tarEntry.IsDirectory) {
                    // A directory entry moves the running offset past its single 512-byte header.
                    currentPosition += 512;
                    continue;
                }

                // Entries beyond fileCount are still counted but not recorded.
                if (count<fileCount){
                    fileSize [count] = tarEntry.Size;
                    filePosition [count] = currentPosition + 512; //512 tar header
                    // Data is padded to whole 512-byte blocks, so a 1000-byte file gives
                    // (1000+511)/512*512 = 1024.
                    currentPosition = filePosition[count] + (fileSize [count] + 511) / 512 * 512;
                }
                count++;
			}
			tarIn.Close();
		}
	}
	
	public void readImage(int index, ref Material material, string tarFileName, string targetDir)
	{
		FileStream reader = new FileStream(tarFileName, FileMode.Open, FileAccess.Read);

		reader.Position = filePosition [index];

		byte[] buffer= new byte[fileSize[index]];
		reader.Read (buffer, 0, (int)fileSize [index]);
		// imageTexture must be assigned before this call.
		imageTexture.LoadImage (buffer);
		material.SetTexture ("_MainTex", imageTexture);

		if (reader != null) {
			reader.Close ();
			reader = null;
		}
	}
}
