/*
 * Keeps a five-slot ring of color and depth frame bytes filled around the playback position, using
 * one background LoadImageBytesJob driven from the Unity update loop. Start allocates the slots,
 * finds where the frames live (a tar folder with a seek file, or asset folders) and starts the
 * first load. FixedUpdate stores each finished load in the slot named by sentinel, asks
 * getNextImageIndexToLoad which nearby frame is still missing, and continues the job with new file
 * names. SetTextures picks the stored frame closest to the playhead and uploads it to both
 * players' textures. imageIndices, sentinel and currentTextureIndex are the state that ties these
 * steps together.
 */
using System;
using UnityEngine;
using System.IO;
using System.Text;   // StringBuilder
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


/*************************************************************/
/*  Threaded Color and Depth Decoding of a 3D Video Sequence */
/************************************************************* 
 * ThreadedImageLoader is the main script that handles threaded
 * decompression of multiple isotropically resolute video streams
 * which are a compressed sequential storage of xyz and xyzrgb 
 * point clouds. The principle is based on the decompression of
 * PNG (uncompressed raw xyz data) packages from a specific tarball
 * archive that's associated by the tarball subindexing script
 * and number of trailing zeroes placed before the frame number
 * when saved as name_000001.png etc.
 * 
 * The sentinel count determines how many getched textures of the 
 * sequence will be allocated and to what temporal magnitude the
 * set of fetched frames spans before and after the current point in 
 * time (generalized current texture).
 */


public class ThreadedImageLoader : MonoBehaviour
{
    MainAnimationController mainAnimationController;
    Announcements announcement;                 // Load errors

    public ImageSequencePlayerFrameByFrame colorPlayer;
    public ImageSequencePlayerFrameByFrame depthPlayer;

    /// <summary>
    /// Frame number whose file names were last generated, which is the frame the job is loading
    /// now. FixedUpdate records it into the slot once that load finishes.
    /// </summary>
    private int loadingIndex = 1;
    private int lastLoadedIndex = 1;
    /// <summary>
    /// Frame number currently uploaded to both player textures. SetTextures and
    /// getNextImageIndexToLoad measure distances from it.
    /// </summary>
    public int currentTextureIndex = 1;
    /// <summary>
    /// Number of frames kept on each side of the current frame. With five slots this is 2, so the
    /// window covers current-2 to current+2.
    /// </summary>
    private int temporalRadius = 1;
    private int nextCandidate = 1;

    private string indexDump = string.Empty;
    private string colorImageName = string.Empty;
    private string depthImageName = string.Empty;

    private string colorDataPath = string.Empty;
    private string depthDataPath = string.Empty;
    private string indexString = string.Empty;

    /// <summary>
    /// These parallel arrays form the ring: slot i holds the color bytes, the depth bytes and the
    /// frame number (-1 when empty) of one loaded frame.
    /// </summary>
    public byte[][] colorImages = null;
    public byte[][] depthImages = null;
    public int[] imageIndices = null;
    /// <summary>
    /// Scratch flags reused by getNextImageIndexToLoad. They are indexed by offset within the
    /// window, not by slot.
    /// </summary>
    private bool[] isLoaded = null;
    /// <summary>
    /// Slot that the running job writes into next. SetTextures skips it because its contents are
    /// about to be replaced.
    /// </summary>
    private int sentinel = 0;

    private LoadImageBytesJob loadDepthBytes = null;
    private LoadImageBytesJob loadColorBytes = null;
    /// <summary>
    /// These compile-time switches are only copied into the job, which decides what they change.
    /// </summary>
    private const bool twoThreads = false;
    private const bool decodePNG = true;
    private const bool decodeJPG = true;

    public bool loadFromTar = true;
    public string tarFolder = "/betaTars";
    public string tarSeekFileName = "seek.dat";

    /// <summary>
    /// Width that AddZeros pads frame numbers to in file names.
    /// </summary>
    public const int frameNumberDigits = 6;
    public const string colorImageSuffix = ".jpg";
    public const string depthImageSuffix = ".raw.png";



void Start()
{
    if (colorPlayer == null)
    {
        Debug.LogError(typeof(ImageSequencePlayerFrameByFrame) + " colorPlayer is not assigned.");
        enabled = false;
        return;
    }

    if (depthPlayer == null)
    {
        Debug.LogError(typeof(ImageSequencePlayerFrameByFrame) + " depthPlayer is not assigned.");
        enabled = false;
        return;
    }
    mainAnimationController = FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController;
    announcement = FindObjectOfType(typeof(Announcements)) as Announcements;

    // All four arrays must share one length, because the same slot index addresses each of them.
    colorImages = new byte[5][];
    depthImages = new byte[5][];
    imageIndices = new int[5];
    isLoaded = new bool[5];

    temporalRadius = imageIndices.Length / 2;

    // The window must be symmetric around the current frame, so the length has to be odd and at
    // least 3. This check only logs; setup carries on either way.
    if (imageIndices.Length % 2 == 0 || imageIndices.Length < 3)
    {
        Debug.LogError("Arrays of " + typeof(ThreadedImageLoader) + " must have ODD number of elements and there has to be 3 or more elements!");
    }



    // -1 marks a slot as empty. SetTextures skips any index below 1, and -1 can never equal a real
    // frame number.
    for (int i = 0; i < colorImages.GetLength(0); i++)
    {
        imageIndices[i] = -1;
        isLoaded[i] = false;
    }

    // Slot 0 gets zero-filled buffers so that there is valid data to upload before any frame has
    // loaded.
    colorImages[0] = new byte[921600];
    depthImages[0] = new byte[1228800];


 

    String textureDataPath = Application.dataPath;

    String folderPathInAssets = colorPlayer.folderPathInAssets;
    // Normalizes the asset folder to a leading and trailing slash, for example "Frames" becomes
    // "/Frames/". An empty value becomes "/", so the index-0 check that follows cannot go out of
    // range.
    if (folderPathInAssets.Length == 0 || folderPathInAssets[folderPathInAssets.Length - 1] != '/')
    {
        folderPathInAssets = colorPlayer.folderPathInAssets + "/";
    }
    if (folderPathInAssets[0] != '/')
    {
        folderPathInAssets = "/" + folderPathInAssets;
    }
    colorDataPath = textureDataPath + folderPathInAssets;

    folderPathInAssets = depthPlayer.folderPathInAssets;
    if (folderPathInAssets.Length == 0 || folderPathInAssets[folderPathInAssets.Length - 1] != '/')
    {
        folderPathInAssets = depthPlayer.folderPathInAssets + "/";
    }
    if (folderPathInAssets[0] != '/')
    {
        folderPathInAssets = "/" + folderPathInAssets;
    }
    depthDataPath = textureDataPath + folderPathInAssets;



    if (mainAnimationController.threadedImageLoad)
    {
        // The first load targets the frame after the controller's current one, clamped to the last
        // frame. For example, current 1 and max 100 load frame 2, and current 100 loads 100.
        if (mainAnimationController.currentFrameIndex < mainAnimationController.maxFrames)
        {
            generateNewImageNames(mainAnimationController.currentFrameIndex + 1);
        }
        else
        {
            generateNewImageNames(mainAnimationController.maxFrames);
        }

        string loadError = string.Empty;
        // On failure this returns an empty string. The loadError text is not used further here.
        string tarPath = getTarPath(ref loadError);
        loadColorBytes = new LoadImageBytesJob();
        loadColorBytes.sentinel = sentinel;
        loadColorBytes.twoThreads = twoThreads;
        loadColorBytes.loadFromTar = loadFromTar;
        loadColorBytes.decodeJPG = decodeJPG;
        loadColorBytes.decodePNG = decodePNG;
        loadColorBytes.tarPath = tarPath;

        // The seek file holds four serialized long arrays back to back: color offsets, color
        // sizes, depth offsets, depth sizes. Each read continues from the position left by the
        // previous one, so this order must match the file.
        if (loadFromTar && File.Exists(tarPath + tarSeekFileName))
        {
            long position = 0;
            
            loadColorBytes.colorFilePosition = ReadArrayFromFile(tarPath + tarSeekFileName, ref position);
            loadColorBytes.colorFileSize = ReadArrayFromFile(tarPath + tarSeekFileName, ref position);
            loadColorBytes.depthFilePosition = ReadArrayFromFile(tarPath + tarSeekFileName, ref position);
            loadColorBytes.depthFileSize = ReadArrayFromFile(tarPath + tarSeekFileName, ref position);

            // The number of color offsets becomes the frame count, replacing whatever maxFrames
            // held before.
            mainAnimationController.maxFrames = loadColorBytes.colorFilePosition.Length;  // Check tar tb length and adjust the whole playback, frames and FPS accordingly
            mainAnimationController.updateSliderPosition(mainAnimationController.currentFrameIndex, mainAnimationController.maxFrames);
            if (mainAnimationController.vrWrapper)
            {
                // Make rewinding more sensitive, 10x for small amount of frames, approx 2x for large (60k) amounts
                mainAnimationController.vrWrapper.rewindMultiplier = Mathf.Lerp(2, 10, mainAnimationController.maxFrames / 60000.0f);
            }

            // Puts the blank slot-0 buffers into both textures so they hold known data until the
            // first real frame arrives.
            colorPlayer.currentFrame.LoadRawTextureData(colorImages[0]);
            colorPlayer.currentFrame.Apply();
            depthPlayer.currentFrame.LoadRawTextureData(depthImages[0]);
            depthPlayer.currentFrame.Apply();


            // Moves the first load to slot 1, leaving slot 0 as the blank buffer with index -1.
            // The cleared paths mean the job receives bare frame file names instead of asset
            // folder paths.
            sentinel = (sentinel + 1) % colorImages.GetLength(0);
            loadColorBytes.sentinel = sentinel;
            colorDataPath = string.Empty;
            depthDataPath = string.Empty;
        }
        loadColorBytes.Start(colorDataPath + colorImageName, depthDataPath + depthImageName);
    }
}



/// <summary>
/// Polls the job each fixed step. Update() returning true means a load has finished and its bytes
/// are ready to be taken.
/// </summary>
void FixedUpdate () 
{
    if (mainAnimationController.threadedImageLoad)
    {
        if (loadColorBytes != null && loadColorBytes.Update())
        {
            colorImages[sentinel] = loadColorBytes.colorImageBytes;
            depthImages[sentinel] = loadColorBytes.depthImageBytes;
            imageIndices[sentinel] = loadingIndex;
            lastLoadedIndex = imageIndices[sentinel];
            // The next frame is chosen around the displayed frame, not the one just loaded. This
            // keeps the ring centred on what is on screen.
            nextCandidate = getNextImageIndexToLoad(currentTextureIndex);


            // -1 means the window is full, so no new load is started until a later call finds a
            // gap.
            if (nextCandidate != -1)
            {
                // The slot index advances round-robin, so the next load overwrites the
                // oldest-written slot, wherever that frame lies in time.
                sentinel = (sentinel + 1) % colorImages.GetLength(0);
                generateNewImageNames(nextCandidate);
                loadColorBytes.sentinel = sentinel;
                loadColorBytes.ContinueJob(colorDataPath + colorImageName, depthDataPath + depthImageName);
            }
        }
    }
}



/// <summary>
/// Stop reading backgroung thread (and every other thread still running from jobs)
/// </summary>
public void Abort()
{
    if (loadColorBytes != null)
    {
        loadColorBytes.Abort();
    }
}



void OnApplicationQuit()
{
    Abort();
}



/// <summary>
/// Shows the stored frame nearest the playhead, but only if it is strictly closer than the frame
/// already shown.
/// </summary>
public void SetTextures(int playheadPosition)
{
    int absDiff = Mathf.Abs(playheadPosition - currentTextureIndex);
    // The best distance starts at the current texture's distance, so a slot must beat it to be
    // chosen.
    int maxAbsDiff = absDiff;

    if (playheadPosition == currentTextureIndex)
    {
        return;
    }

    // Find the closest jump point
    int imageBank = 1000000; // badValue
    int candidateImageBank = 0;
    for (int i = 0; i < imageIndices.Length; i++)
    {
        if (imageIndices[i] < 1 || i==sentinel)
        {
            continue;
        }

        imageBank = Mathf.Abs(playheadPosition - imageIndices[i]);
        
        // An exact match wins at once and ends the search.
        if(imageBank == 0)
        {
            candidateImageBank = i;
            maxAbsDiff = 0;
            break;
        }
        else if (imageBank < maxAbsDiff)
        {
            // Because && binds tighter than ||, a closer slot is accepted when any of three things
            // holds. The playhead is past it and it lies beyond the current or last loaded frame;
            // or the playhead is at or before it and it lies before the current frame; or it is at
            // or after lastLoadedIndex. Example: current 10, playhead 12, a slot holding 11 is at
            // distance 1 < 2 and 12 > 11 > 10, so it is taken.
            if (playheadPosition > imageIndices[i] && (imageIndices[i] > currentTextureIndex || imageIndices[i] > lastLoadedIndex)
                || (playheadPosition <= imageIndices[i] && imageIndices[i] < currentTextureIndex || lastLoadedIndex <= imageIndices[i]))
            {
                candidateImageBank = i;
                maxAbsDiff = imageBank;
            }
        }
    }
    // An unchanged best distance means no slot improved on the current texture, so the textures
    // are left as they are.
    if(maxAbsDiff == absDiff)
    { // Nothing found
        return;
    }

    colorPlayer.currentFrame.LoadRawTextureData(colorImages[candidateImageBank]);
    colorPlayer.currentFrame.Apply();

    depthPlayer.currentFrame.LoadRawTextureData(depthImages[candidateImageBank]);
    depthPlayer.currentFrame.Apply();
    currentTextureIndex = imageIndices[candidateImageBank];
}



/// <summary>
/// Returns the frame to load next, or -1 when there is nothing to load. First priority is the
/// controller's current frame if no slot holds it. Next is the nearest missing frame ahead within
/// the radius, then the nearest missing frame behind.
/// </summary>
public int getNextImageIndexToLoad(int currentIndex)
{
    const int badValue = 1000000;
    int candidate = badValue;
    int finalCanditade = -1;

    bool okFrameFound = false;
    for (int i = 0; i < imageIndices.Length; i++)
    {
        isLoaded[i] = false;
        if (imageIndices[i] == mainAnimationController.currentFrameIndex)
        {
            okFrameFound = true;
        }
    }
    if (!okFrameFound)
    {
        return mainAnimationController.currentFrameIndex;
    }

    for (int i = 0; i < imageIndices.Length; i++)
    {
        // Marks window offset k = radius + (slot frame - currentIndex). Example: radius 2,
        // currentIndex 10, slots 9, 10 and 11 give flags [F,T,T,T,F], so the forward scan returns
        // 10 + 4 - 2 = 12.
        candidate = currentIndex - imageIndices[i];
        if (Mathf.Abs(candidate) <= temporalRadius)
        {
            isLoaded[temporalRadius - candidate] = true;
        }
    }

    for (int i = temporalRadius + 1; i < isLoaded.Length; i++)
    {
        if (!isLoaded[i])
        {
            finalCanditade = currentIndex + i - temporalRadius;
            if (finalCanditade <= mainAnimationController.maxFrames)
            {
                return finalCanditade;
            }
            // The forward scan stops at the first gap even when that gap is past maxFrames, so it
            // never looks further ahead.
            break;
        }
    }
    for (int i = temporalRadius - 1; i >= 0; i--)
    {
        if (!isLoaded[i])
        {
            finalCanditade = currentIndex + i - temporalRadius;
            // Frame numbers start at 1, so a backward gap at 0 or below is not loaded.
            if (finalCanditade > 0)
            {
                return finalCanditade;
            }
            break;
        }
    }
    return -1;
}



/// <summary>
/// Left-pads with zeros to frameNumberDigits. For example, 42 becomes "000042". A number that
/// already has six or more digits comes back unchanged, because the loop in the default case does
/// not run.
/// </summary>
private string AddZeros(int number) {
    string ind = number.ToString();
    switch (frameNumberDigits - ind.Length) {
    case 0:
        return string.Empty + ind;
    case 1:
        return "0" + ind;
    case 2:
        return "00" + ind;
    case 3:
        return "000" + ind;
    case 4:
        return "0000" + ind;
    case 5:
        return "00000" + ind;
    default:
        for (; ind.Length < frameNumberDigits; ind = "0" + ind) {}
        return ind;
    }
}



private void generateNewImageNames(int imageIndex)
{
    loadingIndex = imageIndex;

    indexString = AddZeros(loadingIndex);
    colorImageName = colorPlayer.frameNamePrefix + indexString + colorImageSuffix;


    // Depth frames are numbered at half the color rate using integer division. Color frames 1 and
    // 2 both use depth 000001, and color frame 7 uses depth 000004.
    indexString = AddZeros((imageIndex + 1) / 2);
    depthImageName = depthPlayer.frameNamePrefix + indexString + depthImageSuffix;
}



/// <summary>
/// Only lets the seek file yield arrays of longs; any other serialized type is rejected
/// </summary>
private sealed class LongArrayBinder : SerializationBinder
{
    /// <summary>
    /// Only the type name is checked against the full name of long[]. The assembly name is ignored.
    /// </summary>
    public override Type BindToType(string assemblyName, string typeName)
    {
        if (typeName == typeof(long[]).FullName)
        {
            return typeof(long[]);
        }
        throw new SerializationException("Unexpected type in seek file: " + typeName);
    }
}



private long[] ReadArrayFromFile(string path, ref long position)
{ 

    // The binder is set before deserializing, so any type other than long[] in the stream throws
    // instead of being built.
    BinaryFormatter binaryFormatter = new BinaryFormatter();
    binaryFormatter.Binder = new LongArrayBinder();
    long[] result = null;


    // The file is reopened for every call, and the caller's position value is the only thing that
    // carries progress between reads.
    using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
    {
        // At or past the end of the file, nothing is read: null is returned and position stays
        // unchanged.
        if (position < fileStream.Length){
            fileStream.Seek(position, SeekOrigin.Begin);
            result = (long[])binaryFormatter.Deserialize(fileStream);
            position = fileStream.Position; // Next time read starting after this array
        }
    }
    return result;
}



public string getTarPath(ref string loadError)
{
    string dataPath = Application.dataPath;    // x/ARApp/build_win/AR_App_Data
    string videoPath = tarFolder;

  

    // Looks next to the app's data folder for a videos directory in one of three casings. It
    // returns the first subdirectory, in name order, that holds seek.dat and both tar files, with
    // a trailing slash.
    if (Directory.Exists(dataPath))
    {
        DirectoryInfo buildDir = Directory.GetParent(dataPath);
        if(buildDir != null)
        {
            // Look for the 'videos' directory
            DirectoryInfo videosDir = null;
            DirectoryInfo[] dirs = buildDir.GetDirectories();
            if(dirs != null && dirs.Length > 0)
            {
                foreach(DirectoryInfo d in dirs)
                {
                    if(d.Name == "videos" || d.Name == "Videos" || d.Name == "VIDEOS")
                    {
                        videosDir = d;
                        break;
                    }
                }
                if (videosDir != null)
                {
                    dirs = videosDir.GetDirectories();
                    if(dirs != null && dirs.Length > 0)
                    {
                        // Sort by name, the most recent content should happen to be on top / last
                        Array.Sort(dirs, delegate(DirectoryInfo d1, DirectoryInfo d2) { return String.Compare(d1.Name, d2.Name); });

                        // Select the first qualified sub-directory
                        foreach(DirectoryInfo d in dirs)
                        {
                            // Check file "seek.dat"
                            if( !File.Exists(d.FullName + "/seek.dat") ) {
                                continue;
                            }
                            // Check files "dep005000.tar", "rgb005000.tar"
                            if( !File.Exists(d.FullName + "/dep" + AddZeros(LoadImageBytesJob.tarDepthFileCount) + ".tar") || !File.Exists(d.FullName + "/rgb" + AddZeros(LoadImageBytesJob.tarColorFileCount) + ".tar") ) {
                                continue;
                            }
                            return d.FullName + "/";
                        }
                        loadError = "None of the sub-directories at\n" + videosDir.FullName + "\\\ncontained all the required files:\nseek.dat, dep" + AddZeros(LoadImageBytesJob.tarDepthFileCount) + ".tar,\nrgb" + AddZeros(LoadImageBytesJob.tarColorFileCount) + ".tar.\nUnable to load video.";
                    }
                    else
                    {
                        loadError = "Video sub-directories not found at\n" + videosDir.FullName + "\\,\nunable to load video.";
                    }
                }
                else
                {
                    loadError = "'Videos' directory not found at\n" + buildDir.FullName + "\\,\nunable to load video.";
                }
            }
            else
            {
                loadError = "'Videos' directory not found at\n" + buildDir.FullName + "\\,\nunable to load video.";
            }
        }
        else
        {
            loadError = "Could not access app executable\ndirectory, unable to load video.";
        }
    }
    else
    {
        loadError = "App dataPath not found,\nunable to load video.";
    }


    // Every failure path ends here with an empty path and a message in loadError.
    return string.Empty;
}


/// <summary>
/// Forwards a quit request to the job, if one exists. What the job does with it is up to BeginQuit.
/// </summary>
public void BeginColorThreadQuit()
{
    if (loadColorBytes != null)
    {
        loadColorBytes.BeginQuit();
    }
}
}
