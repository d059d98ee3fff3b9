/*
 * Builds a procedural mesh on start whose vertex positions come from tile-offset texture
 * coordinates rather than world units. Start adds a MeshFilter and then calls GenerateMesh, which
 * walks every grid cell, takes the cell's x and y from generateU and generateV, and emits two
 * triangles with unshared vertices that differ only in z.
 */
using UnityEngine;

public class MeshGrid : MonoBehaviour {
     
	// Use this for initialization
	void Start () {
		
		// This must run before GenerateMesh, which fetches this MeshFilter with GetComponent to
		// attach the new mesh.
		gameObject.AddComponent<MeshFilter>();
		GenerateMesh();
	}

	public int uTile;
	public int vTile;
	Texture2D heighttexture;
        public int widthVertices = 80;
        public int heightVertices = 60;
        public int uTileCount = 8;
        public int vTileCount = 8;

        // Update is called once per frame
        void Update () {
	}
        /// <summary>
        /// Maps a column index into this tile's slice of the 0–1 range. With the defaults 80 and 8
        /// the step is 1/632, so for uTile 1, column 79 gives 79/632 + 0.125 = 0.25. A
        /// widthVertices of 1 or a uTileCount of 0 makes the float division non-finite.
        /// </summary>
        public float generateU(float x)
        {
            float u = (1.0f / ((widthVertices - 1) * uTileCount));
            float offsetU = (float)uTile / uTileCount;
            return (x * u) + offsetU;
        }
        /// <summary>
        /// Applies the same mapping along rows, using heightVertices, vTileCount and vTile.
        /// </summary>
        public float generateV(float y)
        {

            float v = (1.0f / ((heightVertices - 1) * vTileCount));
            float offsetV = (float)vTile / vTileCount;
            return (y * v) + offsetV;
        }
	
	void GenerateMesh () 
	{
		
		Mesh mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = mesh;

		// Each cell gets two triangles of three vertices each, with no vertex shared. The defaults
		// give 59 × 79 × 2 = 9322 triangles and 27966 vertices, so each triangle's indices simply
		// count upward.
		int numberOfPoly = (heightVertices - 1) * (widthVertices - 1) * 2;
		Vector3[] vertices = new Vector3[numberOfPoly * 3];
		int[] polyIndexMap = new int[numberOfPoly * 3];

		int index = 0;
		int polyCounter = 0;
		for (int i = 0; i < numberOfPoly * 3; i++ )
		{
			polyIndexMap[i] = 0;
		}

		float divisorWidth = 2f;
		float halfDivisorWidth = divisorWidth / 2;
		float divisorHeight = 2f;
		float halfDivisorHeight = divisorHeight / 2;
		for (int heightIndex = 0; heightIndex < heightVertices-1; heightIndex++) {
			for (int widthIndex = 0; widthIndex < widthVertices-1; widthIndex++) {

				int indexForFirstVertex = index;
				// All six vertices of a cell take the same x and y from the cell's own indices,
				// and only z separates them.
				vertices [index].x = generateU (widthIndex);
				vertices [index].y = generateV (heightIndex);
				vertices [index].z = 0.1f;
				index++;
				int indexForSecondVertex = index;
				vertices [index].x = generateU (widthIndex);
				vertices [index].y = generateV (heightIndex);
				vertices [index].z = 1.1f;
				index++;
				int indexForThirdVertex = index;
				vertices [index].x = generateU (widthIndex);
				vertices [index].y = generateV (heightIndex);
				vertices [index].z = 2.1f;
				index++;
				polyIndexMap [polyCounter * 3] = indexForFirstVertex;
				polyIndexMap [polyCounter * 3 + 1] = indexForSecondVertex;
				polyIndexMap [polyCounter * 3 + 2] = indexForThirdVertex;

				polyCounter++;

				// next poly
				int indexForFourthVertex = index;
				vertices [index].x = generateU (widthIndex);
				vertices [index].y = generateV(heightIndex);
				vertices [index].z = 0.1f;
				index++;
				int indexForFifthVertex = index;
				vertices [index].x = generateU (widthIndex);
				vertices [index].y = generateV(heightIndex);
				vertices [index].z = 2.1f;
				index++;
				int indexForSixthVertex = index;
				vertices [index].x = generateU (widthIndex);
				vertices [index].y = generateV(heightIndex);
				vertices [index].z = 3.1f;
				index++;
				polyIndexMap [polyCounter * 3] = indexForFourthVertex;
				polyIndexMap [polyCounter * 3 + 1] = indexForFifthVertex;
				polyIndexMap [polyCounter * 3 + 2] = indexForSixthVertex;


				polyCounter++;
					
			}
		}

		mesh.vertices = vertices;
		mesh.triangles = polyIndexMap;

		mesh.RecalculateNormals ();
		// Replaces the bounds derived from the vertices with a fixed 500-unit cube centred on
		// transform.position.
		mesh.bounds = new Bounds (transform.position, Vector3.one * 500);

	}
	
}
