/*
 * Builds a shared-vertex grid mesh on start, with one vertex per integer (u, v) position at z = 1.
 * Its UVs are confined to one tile of a uTileCount × vTileCount atlas, and neighbouring vertices
 * are joined into two triangles per cell.
 */
using UnityEngine;

public class MeshGridOld : MonoBehaviour {
     
	// Use this for initialization
	void Start () {
		
		gameObject.AddComponent<MeshFilter>();
		GenerateMesh();
	}

	public int uTile;
	public int vTile;
	Texture2D heighttexture;
        public int widthVertices = 160;
        public int heightVertices = 120;
        public int uTileCount = 4;
        public int vTileCount = 4;

	// Update is called once per frame
	void Update () {
	}
	
	void GenerateMesh () 
	{
		
		Mesh mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = mesh;



		Vector3[] vertices = new Vector3[heightVertices*widthVertices];
		Vector2[] uv = new Vector2[heightVertices*widthVertices];
		
		int index = 0;
		for (int v = 0; v < heightVertices; v++)
		{
			for (int u = 0; u < widthVertices; u++)
			{
				vertices[index].x = u;
				vertices[index].y = v;
				vertices[index].z = 1f;

				// Normalises to 0–1, shrinks to one tile and shifts by the tile index. With 160
				// columns and 4 tiles, uTile 2 at column 159 gives 1/4 + 2/4 = 0.75.
				float _u = u/(widthVertices-1f);
				float _v = v/(heightVertices-1f);

				_u /= uTileCount;
				_v /= vTileCount;

				_u += (float)uTile / uTileCount;
				_v += (float)vTile / vTileCount;

				uv[index].x = _u;
				uv[index].y = _v;
				
				index++;
			}
		}
		mesh.vertices = vertices;
		mesh.uv = uv;
		
		int[] triangles = new int[(heightVertices-1)*(widthVertices-1)*6];
		
		int triIndex = 0;
		
		for (int y = 0; y < heightVertices-1; y++)
		{
			for (int x = 0; x < widthVertices-1; x++)
			{	
				// Indices are row-major. Both triangles share the cell's bottom-left and top-right
				// corners and are wound clockwise when viewed along +z.
				triangles[triIndex++] = y*widthVertices + x;
				triangles[triIndex++] = (y+1)*widthVertices + x;
				triangles[triIndex++] = (y+1)*widthVertices+x+1;
								
				triangles[triIndex++] = y*widthVertices + x;
				triangles[triIndex++] = (y+1)*widthVertices+x+1;
				triangles[triIndex++] = y*widthVertices + x+1;
			
			}
		}
		mesh.triangles = triangles;
		mesh.RecalculateNormals();
		
		mesh.bounds = new Bounds(transform.position, Vector3.one*500);
	}	
}
