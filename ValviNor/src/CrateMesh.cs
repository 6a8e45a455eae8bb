/*
 * Reads a whole DFF model file into memory and flattens it into one triangle mesh with per-vertex
 * positions, UVs and colors and a shared material list. Chunks splits a byte range into chunks
 * that each start with a 12-byte header, and Read calls it again on each nested range to reach the
 * clump, frame list, geometry list and atomics. Each atomic pairs a frame with a geometry, and its
 * vertices, faces and materials are appended to the shared lists with indices shifted past what
 * earlier atomics added. Any bad size, count or index throws InvalidDataException. Read never sets
 * Textures, so it keeps its empty default.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
namespace ValviNor;
internal sealed record CrateMesh(Vector3[] Vertices, (int Vertex0, int Vertex1, int Vertex2, int Material)[] Faces, Vector2[] UV, Vector4[] Colors, CrateMaterial[] Materials){
/// <summary>
/// Start and End bound the payload only, after the 12-byte header.
/// </summary>
readonly record struct Chunk(uint Type,int Start,int End,uint Version);
internal IReadOnlyDictionary<string,CrateTexture>Textures{get;init;}=new Dictionary<string,CrateTexture>();
/// <summary>
/// The header holds the type at +0, the payload length at +4 and the version at +8; a chunk at 100
/// with length 20 gives Start 112 and End 132, and the next header is read at 132. A length larger
/// than the bytes left throws, so End never passes the given end.
/// </summary>
static List<Chunk>Chunks(byte[] bytes,int start,int end){var r=new List<Chunk>();while(start<end){if(end-start<12){throw new InvalidDataException("Truncated DFF chunk");}uint l=BitConverter.ToUInt32(bytes,start+4);if(l>end-start-12){throw new InvalidDataException("Invalid DFF chunk length");}r.Add(new(BitConverter.ToUInt32(bytes,start),start+12,start+12+(int)l,BitConverter.ToUInt32(bytes,start+8)));start+=12+(int)l;}return r;}
/// <summary>
/// Files are limited to 0x1000000 bytes. Leading type-0x2B chunks are skipped and the array is
/// sliced, so the clump header sits at offset 0.
/// </summary>
internal static CrateMesh Read(string path,bool transformFrames=true,float maxVertexDistance=1000f,int maxFaces=30000){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);if(stream.Length<12||stream.Length>0x1000000){throw new InvalidDataException("Invalid crate model size");}var data=new byte[(int)stream.Length];stream.ReadExactly(data);int pos=0;while(pos+12<=data.Length&&BitConverter.ToUInt32(data,pos)==0x2B){uint dl=BitConverter.ToUInt32(data,pos+4);if(dl>data.Length-pos-12){throw new InvalidDataException("Invalid DFF dictionary");}pos+=12+(int)dl;}if(pos>0){data=data[pos..];}
var verts=new List<Vector3>();var faces=new List<(int,int,int,int)>();var uv=new List<Vector2>();var colors=new List<Vector4>();var mats=new List<CrateMaterial>();
// Only the clump's own range is walked; any bytes after it are ignored.
uint clumpSize=BitConverter.ToUInt32(data,4);if(BitConverter.ToUInt32(data,0)!=0x10||clumpSize>data.Length-12){throw new InvalidDataException("Invalid DFF clump");}
// Each frame takes 56 bytes: a 3x3 matrix at 0–35, a translation at 36–47 and a parent index at
// 48. Parents must come earlier, so mat[parent] is already a world matrix when it is multiplied
// in; frame 2 under frame 0 becomes local2 times world0.
foreach(var clump in Chunks(data,0,12+(int)clumpSize)){var children=Chunks(data,clump.Start,clump.End);var frameList=Chunks(data,children.Single(c=>c.Type==0xE).Start,children.Single(c=>c.Type==0xE).End).Single(c=>c.Type==1);int frames=BitConverter.ToInt32(data,frameList.Start);if(frames<1||frames>128||frameList.End-frameList.Start!=4+frames*56){throw new InvalidDataException("Invalid DFF frames");}var mat=new Matrix4x4[frames];var parents=new int[frames];for(int i=0;i<frames;i++){int p=frameList.Start+4+i*56;float F(int o)=>BitConverter.ToSingle(data,p+o);mat[i]=new Matrix4x4(F(0),F(4),F(8),0,F(12),F(16),F(20),0,F(24),F(28),F(32),0,F(36),F(40),F(44),1);parents[i]=BitConverter.ToInt32(data,p+48);if(parents[i]>=i||parents[i]<-1){throw new InvalidDataException("Invalid DFF frame hierarchy");}if(parents[i]>=0){mat[i]*=mat[parents[i]];}}
var atomicSection=children.Single(c=>c.Type==0x1A);var geoms=Chunks(data,atomicSection.Start,atomicSection.End).Where(c=>c.Type==0xF).ToArray();
// The atomic struct holds the frame index and then the geometry index. Materials for this geometry
// start at baseMat in the shared list, and the type-7 chunks are used in file order.
foreach(var atom in children.Where(c=>c.Type==0x14)){var atomicData=Chunks(data,atom.Start,atom.End).Single(c=>c.Type==1);if(atomicData.End-atomicData.Start<16){throw new InvalidDataException("Invalid DFF atomic");}int frame=BitConverter.ToInt32(data,atomicData.Start),geo=BitConverter.ToInt32(data,atomicData.Start+4);if(frame<0||frame>=frames||geo<0||geo>=geoms.Length){throw new InvalidDataException("Invalid DFF atomic references");}var geom=geoms[geo];var body=Chunks(data,geom.Start,geom.End).Single(c=>c.Type==1);var ext=Chunks(data,geom.Start,geom.End).Single(c=>c.Type==8);var baseMat=mats.Count;var surface=Chunks(data,ext.Start,ext.End);var materialList=surface.Single(c=>c.Type==1);int matCount=BitConverter.ToInt32(data,materialList.Start);var refs=new Queue<Chunk>(surface.Where(c=>c.Type==7));if(matCount<1||matCount>64||materialList.End-materialList.Start<4+matCount*4){throw new InvalidDataException("Invalid crate materials");}
// A non-negative entry reuses an earlier material of the same list, so [-1,-1,0] gives A, B, A and
// uses two type-7 chunks. The color is read as RGBA bytes from struct offset 4. The texture name
// is lowercased with NULs trimmed, and it stays empty when there is no type-6 chunk.
for(int j=0;j<matCount;j++){int rf=BitConverter.ToInt32(data,materialList.Start+4+j*4);if(rf>=0){if(rf>=j){throw new InvalidDataException("Invalid material reference");}mats.Add(mats[baseMat+rf]);continue;}var matChunk=refs.Dequeue();var part=Chunks(data,matChunk.Start,matChunk.End);var materialData=part.Single(c=>c.Type==1);if(materialData.End-materialData.Start<16){throw new InvalidDataException("Invalid material data");}int o=materialData.Start+4;var color=new Vector4(data[o]/255f,data[o+1]/255f,data[o+2]/255f,data[o+3]/255f);string name="";var tex=part.FirstOrDefault(c=>c.Type==6);if(tex.Type==6){var s=Chunks(data,tex.Start,tex.End).First(c=>c.Type==2);name=System.Text.Encoding.UTF8.GetString(data,s.Start,s.End-s.Start).TrimEnd('\0').ToLowerInvariant();}mats.Add(new CrateMaterial(name,color));}
using var ms=new MemoryStream(data,body.Start,body.End-body.Start,false);using var r=new BinaryReader(ms);
uint flags=r.ReadUInt32();int tris=r.ReadInt32(),vertsCount=r.ReadInt32(),morph=r.ReadInt32();
if((flags&0x1000000)!=0||tris<1||tris>100000||vertsCount<1||vertsCount>65535||morph!=1){throw new InvalidDataException("Unsupported crate geometry");}
// A version with nonzero high 16 bits is unpacked from its bit fields, and any other version is
// shifted left by 8. Results below 0x34000 have 12 extra header bytes, which are skipped.
if(((geom.Version&0xFFFF0000)!=0 ? ((geom.Version>>14)&0x3FF00)+0x30000|((geom.Version>>16)&0x3F) : geom.Version<<8)<0x34000){r.BaseStream.Seek(12,SeekOrigin.Current);}
// Colors default to opaque white unless flag 0x8 supplies RGBA bytes.
var vertexColors=Enumerable.Repeat(Vector4.One,vertsCount).ToArray();if((flags&0x8)!=0){for(int j=0;j<vertsCount;j++){vertexColors[j]=new Vector4(r.ReadByte()/255f,r.ReadByte()/255f,r.ReadByte()/255f,r.ReadByte()/255f);}}
// Bits 16–23 give the UV layer count. When they are zero, flag 0x80 means two layers and flag 0x4
// means one.
int layers=(int)((flags>>16)&0xFF);if(layers==0){layers=(flags&0x80)!=0?2:(flags&0x4)!=0?1:0;}if(layers>8){throw new InvalidDataException("Invalid UV layers");}
var texcoord=new Vector2[vertsCount];if(layers>0){for(int j=0;j<vertsCount;j++){texcoord[j]=new Vector2(r.ReadSingle(),r.ReadSingle());if(!float.IsFinite(texcoord[j].X+texcoord[j].Y)){throw new InvalidDataException("Invalid texture coordinate");}}}
// Only the first UV layer is kept, and each further layer is skipped at 8 bytes per vertex.
if(layers>1){ms.Seek((long)8*vertsCount*(layers-1),SeekOrigin.Current);}
var localFaces=new (int,int,int,int)[tris];
// Fields are read as second vertex, first vertex, material, third vertex, so the triangle is
// stored as (a,b,d).
for(int j=0;j<tris;j++){int b=r.ReadUInt16(),a=r.ReadUInt16(),matIndex=r.ReadUInt16(),d=r.ReadUInt16();if(a>=vertsCount||b>=vertsCount||d>=vertsCount||matIndex>=matCount){throw new InvalidDataException("Invalid crate face");}localFaces[j]=(a,b,d,baseMat+matIndex);}
// Batch chunks (type 0x50E) found in extension chunks replace the face list just read. If there
// are several, the last one wins.
var batches=Chunks(data,geom.Start,geom.End).Where(c=>c.Type==3).SelectMany(c=>Chunks(data,c.Start,c.End)).Where(c=>c.Type==0x50E);
foreach(var batchChunk in batches){using var br=new BinaryReader(new MemoryStream(data,batchChunk.Start,batchChunk.End-batchChunk.Start,false));uint version=br.ReadUInt32();int batchCount=br.ReadInt32(),indices=br.ReadInt32();if(version>1||batchCount<1||batchCount>64||indices<3||indices>180000){throw new InvalidDataException("Invalid material batches");}
// Version 0 lists plain triangles. Version 1 lists strips, where every window of three distinct
// indices becomes a triangle and odd positions swap the first two; strip 0,1,2,3 gives (0,1,2) and
// (2,1,3). The batch counts must add up exactly to the declared index total.
var suppliedFaces=new List<(int,int,int,int)>();int used=0;for(int batch=0;batch<batchCount;batch++){int count=br.ReadInt32(),material=br.ReadInt32();if(count<0||count>indices-used||material<0||material>=matCount){throw new InvalidDataException("Invalid material batch");}used+=count;var values=new int[count];for(int j=0;j<count;j++){values[j]=br.ReadInt32();if(values[j]<0||values[j]>=vertsCount){throw new InvalidDataException("Invalid material batch index");}}if(version==0){if(count%3!=0){throw new InvalidDataException("Invalid triangle batch");}for(int j=0;j<count;j+=3){suppliedFaces.Add((values[j],values[j+1],values[j+2],baseMat+material));}}else{for(int j=2;j<count;j++){int a=values[j-2],b=values[j-1],c=values[j];if(a!=b&&b!=c&&a!=c){suppliedFaces.Add(j%2==0?(a,b,c,baseMat+material):(b,a,c,baseMat+material));}}}}if(used!=indices||suppliedFaces.Count==0){throw new InvalidDataException("Incomplete material batches");}localFaces=suppliedFaces.ToArray();}
// 16 bytes are skipped, then the next value must be 1, and one more int is read and ignored before
// the positions.
ms.Seek(16,SeekOrigin.Current);int geometries=r.ReadInt32();r.ReadInt32();if(geometries!=1){throw new InvalidDataException("Crate has no vertices");}
// This offset shifts this atomic's face indices past the vertices of earlier atomics.
int offset=verts.Count;
// When transformFrames is true, each position is moved into world space by its atomic's frame.
// Every position must be finite and within maxVertexDistance of the origin, which is checked on
// squared length.
for(int j=0;j<vertsCount;j++){var p=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(transformFrames){p=Vector3.Transform(p,mat[frame]);}if(!float.IsFinite(p.X+p.Y+p.Z)||p.LengthSquared()>maxVertexDistance*maxVertexDistance){throw new InvalidDataException("Invalid crate vertex");}verts.Add(p);}
// Limits are checked after each atomic is appended, so a file that is too large fails partway
// through.
uv.AddRange(texcoord);colors.AddRange(vertexColors);faces.AddRange(localFaces.Select(f=>(offset+f.Item1,offset+f.Item2,offset+f.Item3,f.Item4)));if(verts.Count>100000||faces.Count>maxFaces){throw new InvalidDataException("Crate mesh exceeds rendering limits");}}}
if(faces.Count==0){throw new InvalidDataException("No crate geometry found");}
return new CrateMesh(verts.ToArray(),faces.ToArray(),uv.ToArray(),colors.ToArray(),mats.ToArray());
}
}
