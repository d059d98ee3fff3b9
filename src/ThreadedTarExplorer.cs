using UnityEngine;


public class ThreadedTarExplorer : MonoBehaviour {
	
	public const int rgbFileCount = 59548; 

	public long[] rgbFilePosition = new long[rgbFileCount];
	public long[] rgbFileSize = new long[rgbFileCount];

	/// <summary>
	/// The depth arrays hold half as many entries as the RGB arrays.
	/// </summary>
	public long[] depthFilePosition = new long[rgbFileCount/2];
	public long[] depthFileSize = new long[rgbFileCount/2]; 
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
}
