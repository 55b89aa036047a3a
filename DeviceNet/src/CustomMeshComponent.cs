/*
 * Builds a six-faced box mesh from eight corner points and gives it to this object's MeshFilter
 * for drawing and to its MeshCollider for hits. GenerateMesh maps the caller's array to named
 * corners and gives every face its own four vertices. It splits each face into two triangles,
 * gives each face a full 0 to 1 UV square, then recalculates normals. Each call replaces the mesh
 * with a new one.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshCollider))]
public class CustomMeshComponent : MonoBehaviour
{
  private Vector3 vertLeftTopFront;
  private Vector3 vertRightTopFront;
  private Vector3 vertRightTopBack;
  private Vector3 vertLeftTopBack;
  private Vector3 vertLeftBottomFront;
  private Vector3 vertRightBottomFront;
  private Vector3 vertRightBottomBack;
  private Vector3 vertLeftBottomBack;

  /// <summary>
  /// Needs at least eight points, and fewer throws IndexOutOfRangeException. Points 0 to 3 are the
  /// top ring (left front, left back, right back, right front). Points 4 to 7 are the bottom ring
  /// (right front, right back, left back, left front).
  /// </summary>
  public void GenerateMesh(Vector3[] vertices)
  {
    MeshFilter filter = GetComponent<MeshFilter>();
    Mesh mesh = new Mesh();
    mesh.Clear();
    filter.mesh = mesh;

    vertLeftTopFront = vertices[0];
    vertRightTopFront = vertices[3];
    vertRightTopBack = vertices[2];
    vertLeftTopBack = vertices[1];

    vertLeftBottomFront = vertices[7];
    vertRightBottomFront = vertices[4];
    vertRightBottomBack = vertices[5];
    vertLeftBottomBack = vertices[6];

    // Corners are repeated so every face owns four vertices, 24 in all. With shared vertices,
    // normals would average across faces and no face could have its own UVs.
    Vector3[] faceVertices = new Vector3[]
    {
            // Front Face
            vertLeftTopFront,       //0
            vertRightTopFront,      //3
            vertLeftBottomFront,    //7
            vertRightBottomFront,   //4

            // Right Face
            vertRightTopBack,       //2
            vertLeftTopBack,        //1
            vertRightBottomBack,    //5
            vertLeftBottomBack,     //6

            // Left Face
            vertLeftTopBack,        //1
            vertLeftTopFront,       //0
            vertLeftBottomBack,     //6
            vertLeftBottomFront,    //7

            // Top Face
            vertRightTopFront,      //3
            vertRightTopBack,       //2
            vertRightBottomFront,   //4
            vertRightBottomBack,    //5

            // Back Face
            vertLeftTopBack,        //1
            vertRightTopBack,       //2
            vertLeftTopFront,       //0
            vertRightTopFront,      //3

            // Bottom Face
            vertLeftBottomFront,    //7
            vertRightBottomFront,   //4
            vertLeftBottomBack,     //6
            vertRightBottomBack,    //5
    };

    mesh.vertices = faceVertices;

    // Face k uses vertices 4k to 4k+3, split as (4k, 4k+2, 4k+3) and (4k+3, 4k+1, 4k); for k=1
    // this gives 4,6,7 and 7,5,4. The order within each triple decides which side of the face is
    // drawn and hit.
    int[] triangles = new int[]
    {
            //Front Face
            0,2,3,
            3,1,0,

            //Right Face
            4,6,7,
            7,5,4,

            //Left Face
            8,10,11,
            11,9,8,

            //Top Face
            12,14,15,
            15,13,12,

            //Back Face
            16,18,19,
            19,17,16,

            //Bottom Face
            20,22,23,
            23,21,20
    };

    mesh.triangles = triangles;

    // Holds one UV per vertex, in the same order as faceVertices. The counts must match or assignment
    // fails.
    Vector2[] uv = new Vector2[]
    {
            // Front Face UVs
            new Vector2(0 , 1),
            new Vector2(0 , 0),
            new Vector2(1 , 1),
            new Vector2(1 , 0),

            // Right Face UVs
            new Vector2(0 , 1),
            new Vector2(0 , 0),
            new Vector2(1 , 1),
            new Vector2(1 , 0),


            // Left Face UVs
            new Vector2(0 , 1),
            new Vector2(0 , 0),
            new Vector2(1 , 1),
            new Vector2(1 , 0),


            // Top Face UVs
            new Vector2(0 , 1),
            new Vector2(0 , 0),
            new Vector2(1 , 1),
            new Vector2(1 , 0),


            // Back Face UVs
            new Vector2(0 , 1),
            new Vector2(0 , 0),
            new Vector2(1 , 1),
            new Vector2(1 , 0),


            // Bottom Face UVs
            new Vector2(0 , 1),
            new Vector2(0 , 0),
            new Vector2(1 , 1),
            new Vector2(1 , 0)
    };

    mesh.uv = uv;

    MeshCollider meshCollider = GetComponent<MeshCollider>();
    meshCollider.sharedMesh = mesh;

    // Normals are computed from the triangles, so this must come after they are set. Because
    // vertices are not shared, normals are averaged only within each face.
    mesh.RecalculateNormals();
  }
}
