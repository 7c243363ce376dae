/*
 * Wraps OpenGL objects for drawing. Mesh uploads vertex and index data into one vertex buffer and
 * one index buffer, built from arrays, a custom binary format or Wavefront text, and can hold
 * several blocks of key positions and normals that a shader reads as primary and secondary
 * streams. Model pairs a Mesh with a Shader and the textures, matrices and float parameters it
 * uploads before each draw, and it caches depth and blend state in statics so GL is called only on
 * a change. MultisampleFramebuffer creates a multisampled color and depth target, sends drawing
 * into it between bind and unbind, and resolves it with blit. Both GPU-owning classes free their
 * handles in discard; a finalizer that still finds handles asks DemoPlayer to run discard before a
 * frame, and logs and reports leaks when that request returns false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    /// <summary>
    /// Owns one vertex buffer and one index buffer. The vertex buffer holds every key's positions
    /// back to back, then a single set of texture coordinates, then every key's normals back to
    /// back, and render chooses a key block by byte offset.
    /// </summary>
    [ComVisible(false)]
    public class Mesh
    {
        public Mesh () {}
        /// <summary>
        /// These hold the last buffers that render or make bound and are shared by all meshes, so a
        /// draw skips rebinding when the buffer matches.
        /// </summary>
        private static uint LastVertexBuffer;
        private static uint LastIndexBuffer;
        /// <summary>
        /// Maps key names to block numbers in the order they were given to make; a lookup of an
        /// unknown name gives block 0.
        /// </summary>
        private readonly Dictionary<string, int> _keyNameToIndex = new Dictionary<string, int>();
        /// <summary>
        /// Byte offset of the texture-coordinate section in the vertex buffer; it stays 0 when the
        /// mesh has no texture coordinates.
        /// </summary>
        private int _texcoordOffset;
        /// <summary>
        /// Byte offset of the first normal block; it stays 0 when the mesh has no normals.
        /// </summary>
        private int _normalOffset;
        private uint _vertexBuffer;
        /// <summary>
        /// Floats per position; a vertex stride is this value times 4 bytes, since the attribute
        /// data is tightly packed.
        /// </summary>
        private int _positionDimension;
        private int _texcoordDimension;
        private uint _indexBuffer;
        /// <summary>
        /// Number of indices drawn, three per triangle; it equals the length of the uploaded index
        /// array.
        /// </summary>
        private int _count;
        /// <summary>
        /// Both key indices stay within 0 to _keyCount - 1 because every setter clamps out-of-range
        /// values to 0.
        /// </summary>
        private int _primaryKeyIndex;
        private int _secondaryKeyIndex;
        /// <summary>
        /// Vertices in one key block. One block of positions spans _elementsPerKey *
        /// _positionDimension floats, and one block of normals spans _elementsPerKey * 3 floats.
        /// </summary>
        private int _elementsPerKey;
        private int _keyCount;
        /// <summary>
        /// Path the mesh was loaded from; makeFromFile sets it after a parse succeeds.
        /// </summary>
        private string _filePath;

        /// <summary>
        /// True while either GL handle is still set; discard zeroes both, so after it this is false
        /// and the finalizer does nothing.
        /// </summary>
        private bool WouldLeak
        {
            get
            {
                return ((_vertexBuffer != 0U) || (_indexBuffer != 0U));
            }
        }

        /// <summary>
        /// Runs on the finalizer thread. If handles remain, it hands discard to DemoPlayer to run
        /// before a frame; only when that request returns false does it log the type and report
        /// both buffer handles as leaks.
        /// </summary>
        ~Mesh()
        {
            if (this.WouldLeak && !DemoPlayer.Instance.RequestPreFrameExecution(this.discard))
            {
                if (DemoPlayer.Instance.Log != null)
                {
                    DemoPlayer.Instance.Log.Error(string.Format("Detected leaks while collecting instance of type {0}:", GetType()));
                }
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Buffer, this._vertexBuffer);
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Buffer, this._indexBuffer);
            }
        }

        /// <summary>
        /// Sets both streams to the same block. Out-of-range input selects block 0, so with
        /// _keyCount 3 an index of 5 or -1 gives 0.
        /// </summary>
        public void setKeyIndex(int index)
        {
            if ((index < 0) || (index >= this._keyCount)) {
                index = 0;
            }
            this._primaryKeyIndex = index;
            this._secondaryKeyIndex = index;
        }
        
        /// <summary>
        /// Selects the same named block for both streams; an unknown name selects block 0 for both.
        /// </summary>
        public void setKey(string name)
        {
            this.setPrimaryKey(name);
            this.setSecondaryKey(name);
        }

        public void setPrimaryKeyIndex(int index)
        {
            if ((index < 0) || (index >= this._keyCount)) {
                index = 0;
            }
            this._primaryKeyIndex = index;
        }

        /// <summary>
        /// TryGetValue leaves index at 0 on a miss, so an unknown name selects the first block
        /// rather than failing.
        /// </summary>
        public void setPrimaryKey(string name)
        {
            int index = 0;
            this._keyNameToIndex.TryGetValue(name, out index);
            this.setPrimaryKeyIndex(index);
        }

        public void setSecondaryKeyIndex(int index)
        {
            if ((index < 0) || (index >= this._keyCount)) {
                index = 0;
            }
            this._secondaryKeyIndex = index;
        }

        public void setSecondaryKey(string name)
        {
            int index = 0;
            this._keyNameToIndex.TryGetValue(name, out index);
            this.setSecondaryKeyIndex(index);
        }

        /// <summary>
        /// Returns 0 both for the first key and for a name that is not present, so callers cannot
        /// tell those two cases apart by the result.
        /// </summary>
        public int getKeyIndexForName(string name)
        {
            int index = 0;
            this._keyNameToIndex.TryGetValue(name, out index);
            return index;
        }

        public int getKeyCount()
        {
            return this._keyCount;
        }

        /// <summary>
        /// Points the shader's attributes at this mesh's data and draws all indices as triangles.
        /// It does not make the shader's program current; Model.render calls shader.bind first.
        /// Attribute indices below 0 mean that the shader lacks that input, so that stream is
        /// skipped.
        /// </summary>
        public void render(Shader shader)
        {
            if (Mesh.LastVertexBuffer != this._vertexBuffer)
            {
                OpenGL.GL.BindBuffer(OpenGL.VertexBufferObject.ArrayBuffer, this._vertexBuffer);
                Mesh.LastVertexBuffer = this._vertexBuffer;
            }
            OpenGL.GL.EnableVertexAttribArray(shader.positionAttrIdx);
            // The stride is 0 because the data is tightly packed. The offset skips earlier key
            // blocks: with 100 vertices per key, 3 dimensions and primary key 2, it is 2 * 100 * 3
            // * 4 = 2400 bytes.
            OpenGL.GL.VertexAttribPointer(shader.positionAttrIdx, this._positionDimension, OpenGL.PointerType.Float, 0U, 0, this._primaryKeyIndex * this._elementsPerKey * this._positionDimension * 4);
            if (0 <= shader.secondaryPositionAttrIdx) {
                OpenGL.GL.EnableVertexAttribArray(shader.secondaryPositionAttrIdx);
                OpenGL.GL.VertexAttribPointer(shader.secondaryPositionAttrIdx, this._positionDimension, OpenGL.PointerType.Float, 0U, 0, this._secondaryKeyIndex * this._elementsPerKey * this._positionDimension * 4);
            }
            if (0 <= shader.texcoordAttrIdx) {
                OpenGL.GL.EnableVertexAttribArray(shader.texcoordAttrIdx);
                // Texture coordinates are not keyed, so both streams share the single set at
                // _texcoordOffset.
                OpenGL.GL.VertexAttribPointer(shader.texcoordAttrIdx, this._texcoordDimension, OpenGL.PointerType.Float, 0U, 0, this._texcoordOffset);
            }
            if (0 <= shader.normalAttrIdx) {
                OpenGL.GL.EnableVertexAttribArray(shader.normalAttrIdx);
                // Normals are always 3 floats. The block offset is counted from _normalOffset:
                // with 100 vertices per key and key 1, it is _normalOffset + 1 * 100 * 12 =
                // _normalOffset + 1200 bytes.
                OpenGL.GL.VertexAttribPointer(shader.normalAttrIdx, 3, OpenGL.PointerType.Float, 0U, 0, this._normalOffset + this._primaryKeyIndex * this._elementsPerKey * 3 * 4);
                // The secondary normal stream is set up only when the shader also takes primary
                // normals, because the check sits inside that branch.
                if (0 <= shader.secondaryNormalAttrIdx) {
                    OpenGL.GL.EnableVertexAttribArray(shader.secondaryNormalAttrIdx);
                    OpenGL.GL.VertexAttribPointer(shader.secondaryNormalAttrIdx, 3, OpenGL.PointerType.Float, 0U, 0, this._normalOffset + this._secondaryKeyIndex * this._elementsPerKey * 3 * 4);
                }
            }
            // Uses the same shared cache as the vertex buffer. This binding must happen before
            // DrawElements, which reads indices from the bound element buffer at offset 0.
            if (Mesh.LastIndexBuffer != this._indexBuffer)
            {
                OpenGL.GL.BindBuffer(OpenGL.VertexBufferObject.ElementArrayBuffer, this._indexBuffer);
                Mesh.LastIndexBuffer = this._indexBuffer;
            }
            // Indices are 32-bit unsigned, matching the uint arrays that make uploads.
            OpenGL.GL.DrawElements(OpenGL.BeginMode.Triangles, this._count, OpenGL.DrawElementsType.UnsignedInt, 0);
        }

        /// <summary>
        /// Deletes each handle still set and zeroes it, so a second call does nothing and WouldLeak
        /// turns false.
        /// </summary>
        public void discard()
        {
            if (this._vertexBuffer != 0U)
            {
                OpenGL.GL.DeleteBuffer(this._vertexBuffer);
                this._vertexBuffer = 0U;
            }
            if (this._indexBuffer != 0U)
            {
                OpenGL.GL.DeleteBuffer(this._indexBuffer);
                this._indexBuffer = 0U;
            }
        }

        /// <summary>
        /// Builds a mesh with a single key block named "key0", so pos must hold exactly one set of
        /// positions.
        /// </summary>
        public static Mesh make(int posdim, float[] pos, int txcdim, float[] txc, float[] nrm, uint[] idx) {
            return make(posdim, pos, txcdim, txc, nrm, idx, 1, new string[]{"key0"});
        }

        /// <summary>
        /// pos, txc, nrm, idx and keynames must be non-null arrays. pos holds poskeys blocks of
        /// equal size, nrm holds the same number of blocks at 3 floats per vertex, and txc holds
        /// one set for all keys. Empty txc or nrm leaves that section out.
        /// </summary>
        public static Mesh make(int posdim, float[] pos, int txcdim, float[] txc, float[] nrm, uint[] idx, int poskeys, string[] keynames)
        {
            Mesh mesh = new Mesh();

            // Binding here also updates the shared cache, so a later render sees a correct
            // last-bound value and skips a redundant bind.
            mesh._vertexBuffer = OpenGL.GL.GenerateBuffer();
            OpenGL.GL.BindBuffer(OpenGL.VertexBufferObject.ArrayBuffer, mesh._vertexBuffer);
            Mesh.LastVertexBuffer = mesh._vertexBuffer;
            // Allocates the whole buffer with no data, sized for all three sections at 4 bytes per
            // float, and then fills it piece by piece with sub-data uploads at increasing offsets.
            OpenGL.GL.BufferDataf(OpenGL.VertexBufferObject.ArrayBuffer,
                          (pos.Length + txc.Length + nrm.Length) * 4,
                          null,
                          OpenGL.VertexBufferObject.StaticDraw);

            int offset = 0;

            OpenGL.GL.BufferSubDataf(OpenGL.VertexBufferObject.ArrayBuffer, offset, pos.Length * 4, pos);
            offset += pos.Length*4;
            mesh._positionDimension = posdim;
            // Integer division. For example, 1800 position floats with posdim 3 and 2 keys give
            // 300 vertices per key; a length that does not divide evenly is truncated.
            mesh._elementsPerKey = pos.Length/posdim/poskeys;
            mesh._keyCount = poskeys;
            mesh._primaryKeyIndex = 0;
            mesh._secondaryKeyIndex = 0;
            // Names map to their array position. Dictionary.Add throws on a duplicate name, and
            // the number of names does not have to equal poskeys.
            for (int i=0; i<keynames.Length; i++) {
                mesh._keyNameToIndex.Add(keynames[i], i);
            }

            // The offset is recorded only when data exists, so a mesh without texture coordinates
            // keeps _texcoordOffset at 0.
            if (txc.Length > 0)
            {
                mesh._texcoordOffset = offset;
                OpenGL.GL.BufferSubDataf(OpenGL.VertexBufferObject.ArrayBuffer, offset, txc.Length * 4, txc);
                offset += txc.Length * 4;
                mesh._texcoordDimension = txcdim;
            }

            // Normals follow the texture coordinates. Their offset is the byte count of positions
            // plus texture coordinates, e.g. (900 + 600) * 4 = 6000.
            if (nrm.Length > 0)
            {
                mesh._normalOffset = offset;
                OpenGL.GL.BufferSubDataf(OpenGL.VertexBufferObject.ArrayBuffer, offset, nrm.Length * 4, nrm);
                offset += nrm.Length * 4;
            }

            // The index buffer is separate from the vertex buffer, and binding it updates
            // LastIndexBuffer in the same way.
            mesh._indexBuffer = OpenGL.GL.GenerateBuffer();
            OpenGL.GL.BindBuffer(OpenGL.VertexBufferObject.ElementArrayBuffer, mesh._indexBuffer);
            Mesh.LastIndexBuffer = mesh._indexBuffer;
            OpenGL.GL.BufferDatai(OpenGL.VertexBufferObject.ElementArrayBuffer,
                          idx.Length * 4,
                          idx,
                          OpenGL.VertexBufferObject.StaticDraw);

            mesh._count = idx.Length;

            return mesh;
        }

        /// <summary>
        /// Loads a mesh through DemoPlayer's stream lookup, picking the parser from the first 16
        /// bytes. A null path throws before the try block; any other failure is logged and null is
        /// returned.
        /// </summary>
        public static Mesh makeFromFile(string filepath)
        {
            if (filepath == null) {
                throw new ArgumentNullException("filepath");
            }
            StreamReader reader = null;
            BinaryReader binReader = null;
            Mesh ret = null;
            try
            {
                // Reads the whole file into memory, so the header can be checked and the stream
                // rewound before a parser reads it.
                MemoryStream ms = new MemoryStream(DemoPlayer.Instance.GetStream(filepath).ReadAllBytesAndDispose(), false);
                byte[] header = new byte[16];
                // A file shorter than 16 bytes leaves the rest of header as zeros, so it cannot
                // match the marker and goes to the text parser.
                ms.Read(header, 0, 16);
                // Rewinds so either parser starts at byte 0; the binary parser skips the 16-byte
                // marker itself.
                ms.Seek(0L, SeekOrigin.Begin);
                // The exact marker text, newline included, selects the binary format; anything
                // else is parsed as Wavefront text.
                if (Encoding.Default.GetString(header) == "# binary object\n") {
                    binReader = new BinaryReader(ms);
                    ret = makeFromMeshbufferStream(binReader);
                } else {
                    reader = new StreamReader(ms);
                    ret = makeFromWavefrontStream(reader);
                }
                // When the Wavefront parser returns null (a morph count below 1), this assignment
                // throws, and the catch block logs it, so the caller gets null.
                ret._filePath = filepath;
            }
            catch(Exception ex)
            {
                // ret is still null here unless the exception came after it was assigned, so
                // callers must check the result for null.
                DemoPlayer.Instance.Log.Error("Error: Could not load mesh from file "+filepath+" : "+ex.Message);
            }
            finally
            {
                // Closing either reader also closes the memory stream under it.
                if(reader != null)
                    reader.Close();
                if(binReader != null)
                    binReader.Close();
            }

            return ret;
        }

        /// <summary>
        /// Reads a little-endian layout. It holds a uint32 key count and, for each key, a length
        /// byte and that many characters for its name. Then come a uint32 vertex count with 3
        /// floats each, a uint32 normal count with 3 floats each, and a uint32 texture-coordinate
        /// count, a dimension byte and that many floats each. Last come a uint32 mesh-buffer count;
        /// each mesh buffer has a name and a uint32 triangle count with 3 uint32 indices per
        /// triangle.
        /// </summary>
        private static Mesh makeFromMeshbufferStream(BinaryReader reader)
        {
            // Skips the 16-character marker that makeFromFile already checked.
            reader.ReadChars(16);

            List<float> vertexitems = new List<float>();
            List<float> texcoorditems = new List<float>();
            List<float> normalitems = new List<float>();
            List<uint> indices = new List<uint>();
            List<string> keynames = new List<string>();

            // Key names are read in order, so block i in the position data belongs to name i.
            uint poskeys = reader.ReadUInt32();
            for (uint i=0; i<poskeys; i++) {
                byte length = reader.ReadByte();
                var cs = reader.ReadChars(length);
                keynames.Add(new string(cs));
            }
            
            // The count covers all key blocks together; make later splits the positions evenly by
            // poskeys.
            uint vertexcount = reader.ReadUInt32();
            for(uint i = 0; i < vertexcount; i++)
            {
                vertexitems.Add(reader.ReadSingle()); //x
                vertexitems.Add(reader.ReadSingle()); //y
                vertexitems.Add(reader.ReadSingle()); //z
            }

            uint normalcount = reader.ReadUInt32();
            for(uint i = 0; i < normalcount; i++)
            {
                normalitems.Add(reader.ReadSingle()); //x
                normalitems.Add(reader.ReadSingle()); //y
                normalitems.Add(reader.ReadSingle()); //z
            }

            uint texcount = reader.ReadUInt32();
            // One dimension byte applies to every texture coordinate, and it is passed on as
            // txcdim.
            byte texcoorddimension = reader.ReadByte();
            for(uint i = 0; i < texcount; i++)
                for(byte j = 0; j < texcoorddimension; j++)
                    texcoorditems.Add(reader.ReadSingle());

            // Indices from every mesh buffer are appended into one list and used as stored, with
            // no offset per buffer, so they must already refer to the shared vertex arrays.
            uint meshbuffers = reader.ReadUInt32();
            for(uint i = 0; i < meshbuffers; i++)
            {
                // the material name is skipped
                byte meshbuffernamelength = reader.ReadByte();
                reader.ReadChars(meshbuffernamelength);

                uint indexcount = reader.ReadUInt32();
                for(uint j = 0; j < indexcount; j++)
                    for(byte k = 0; k < 3; k++)
                        indices.Add(reader.ReadUInt32());
            }

            // Positions are always 3-dimensional in this format.
            return Mesh.make(3, vertexitems.ToArray(), texcoorddimension, texcoorditems.ToArray(), normalitems.ToArray(), indices.ToArray(), (int)poskeys, keynames.ToArray());
        }
        
        /// <summary>
        /// Parses Wavefront text into expanded, unshared vertices: each face corner copies its
        /// position, texture coordinate and normal into new arrays, and indices simply count
        /// corners. Morph keys come from "#morph target" comment lines and "vN"/"vnN" records,
        /// where N is the key number; without them, plain "v" and "vn" records form a single key.
        /// </summary>
        private static Mesh makeFromWavefrontStream(StreamReader reader)
        {
            var posKeyNames = new List<string>();
            int poskeys = 0;
            
            var temp_posi = new List<float>();
            var pos = new List<List<float>>();
            var posKeyed = new List<List<float>>();

            var temp_txci = new List<float>();
            
            var temp_nrmi = new List<float>();  // initial one, no normalkeys
            var nrm = new List<List<float>>();
            var nrmKeyed = new List<List<float>>();

            // position data
            var posi = new List<float>();
    		var txc = new List<float>();
            var nrmi = new List<float>();
            var idx = new List<uint>();
    		

            int posdim = 3;
            int txcdim = 2;

            NumberFormatInfo nin = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;

            uint idxcount = 0;
			string line;
            char[] lineSplitChars = new char[] { ' ', '\t' };
            char[] fSplitChars = new char[] { '/' };
			while ((line = reader.ReadLine()) != null)
			{
				if (String.IsNullOrWhiteSpace(line))
					continue;

                float x;
                float y;
                float z;

                // This header must come before any "vN" or "vnN" record, because it creates the
                // per-key lists that those records index.
                if (line.StartsWith("#morph target count: "))
                {
                    var cntstr = line.Substring("#morph target count: ".Length);
                    poskeys = Int32.Parse(cntstr);
                    // A count below 1 ends parsing with null.
                    if (poskeys < 1){
                        return null;
                    }
                    for (int i=0; i<poskeys; i++) {
                        pos.Add(new List<float>());
                        nrm.Add(new List<float>());
                        posKeyed.Add(new List<float>());
                        nrmKeyed.Add(new List<float>());
                    }
                }

                // Names are appended in file order, so the Nth name line names key N-1.
                if (line.StartsWith("#morph target name: "))
                {
                    var name = line.Substring("#morph target name: ".Length);
                    posKeyNames.Add(name);
                }

                // Header lines also reach this point and are skipped here along with all other
                // comments.
                if (line.StartsWith("#"))
                    continue;

				// Replaces the text "nan" anywhere in the line, so NaN values parse as 0.
				line = line.Replace("nan", "0.0");

				string[] toks = line.Split(lineSplitChars, StringSplitOptions.RemoveEmptyEntries);
				if (toks.Length == 0)
					continue;

                // Records starting with 'v' are told apart by their tag: "v", "v<digits>", "vt",
                // "vn" and "vn<digits>". Any other tag starting with 'v' is ignored.
                if (toks[0][0] == 'v')
				{
                    if (toks[0].Length == 1) // vertex position
					{
						x = float.Parse(toks[1], nin);
						y = float.Parse(toks[2], nin);
						z = float.Parse(toks[3], nin);
						temp_posi.Add(x);
						temp_posi.Add(y);
						temp_posi.Add(z);
					}
                    else
                    {
                        int key = 0;
                        // A tag such as "v2" adds its position to key 2's list; the key number
                        // must be below the declared morph target count.
                        if (toks[0][1] >= '0' && toks[0][1] <= '9') // morph target position
                        {
                            key = Int32.Parse(toks[0].Substring(1));
                            x = float.Parse(toks[1], nin);
                            y = float.Parse(toks[2], nin);
                            z = float.Parse(toks[3], nin);
                            pos[key].Add(x);
                            pos[key].Add(y);
                            pos[key].Add(z);
                        }
                        else if (toks[0][1] == 't' && toks[0].Length == 2) // texture coordinate
                        {
                            x = float.Parse(toks[1], nin);
                            y = float.Parse(toks[2], nin);
                            temp_txci.Add(x);
                            temp_txci.Add(y);
                        }
                        else if (toks[0][1] == 'n') {
                            if (toks[0].Length == 2) // normal
    						{
    							x = float.Parse(toks[1], nin);
    							y = float.Parse(toks[2], nin);
    							z = float.Parse(toks[3], nin);
    							temp_nrmi.Add(x);
    							temp_nrmi.Add(y);
    							temp_nrmi.Add(z);
    						}
                            else if (toks[0][2] >= '0' && toks[0][2] <= '9') // morph target normal
                            {
                                key = Int32.Parse(toks[0].Substring(2));
                                x = float.Parse(toks[1], nin);
                                y = float.Parse(toks[2], nin);
                                z = float.Parse(toks[3], nin);
                                nrm[key].Add(x);
                                nrm[key].Add(y);
                                nrm[key].Add(z);
                            }
                        }
                    }
				}
				else if (toks[0] == "f") // triangle
				{
					// Each corner must carry all three indices as p/t/n. Empty parts are dropped
					// by the split, so "p//n" has only two parts and fails at ii[2].
					for (int i = 1; i < toks.Length; i++)
					{
						var ii = toks[i].Split(fSplitChars, StringSplitOptions.RemoveEmptyEntries);
                        
						// Wavefront obj does not necessarily share vertices between different triangles
						// (except those that share an edge in the same orientation),
						// But OpenGL only supports sharing them, so we need them not to be shared.
						// We therefore expand the vertex data accordingly.
						
						// 1st component is vertex position, starts at 1
						int j = Int32.Parse(ii[0]);

                        uint vix;
                        // Positive indices are 1-based; negative ones count back from the end.
                        // With 10 positions, j = 3 gives (3 - 1) * 3 = 6, and j = -1 gives (10 -
                        // 1) * 3 = 27, the last position.
                        if (j >= 0)
                            vix = (uint)((j-1)*posdim);
                        else
                            vix = (uint)(((poskeys == 0 ? temp_posi.Count : pos[0].Count)/posdim+j)*posdim);
                        
                        // posi is the final vertexbuffer
                        if (poskeys == 0)
						{
							posi.Add(temp_posi[(int)vix+0]);
                            posi.Add(temp_posi[(int)vix+1]);
                            posi.Add(temp_posi[(int)vix+2]);
                        } else {
                            for (int key=0; key<poskeys; key++) {
                                posKeyed[key].Add(pos[key][(int)vix+0]);
                                posKeyed[key].Add(pos[key][(int)vix+1]);
                                posKeyed[key].Add(pos[key][(int)vix+2]);
                            }
                        }
                        
						// 2nd component is texcoord, starts at 1
						j = Int32.Parse(ii[1]);
                        if (j >= 0)
                            vix = (uint)((j-1)*txcdim);
                        else
                            vix = (uint)((temp_txci.Count/txcdim+j)*txcdim);
                        
						txc.Add(temp_txci[(int)vix+0]);
                        txc.Add(temp_txci[(int)vix+1]);
                        
						// 3nd component is nrm, starts at 1
						j = Int32.Parse(ii[2]);
                        // Normals are 3 floats, so posdim is reused as their stride. A negative
                        // index counts back from the key-0 normal list when keys are present.
                        if (j >= 0)
                            vix = (uint)((j-1)*posdim);
                        else
                            vix = (uint)(((poskeys == 0 ? temp_nrmi.Count : nrm[0].Count)/posdim+j)*posdim);
                        
                        if (poskeys == 0)
                        {
							nrmi.Add(temp_nrmi[(int)vix+0]);
                            nrmi.Add(temp_nrmi[(int)vix+1]);
                            nrmi.Add(temp_nrmi[(int)vix+2]);
                        } else {
                            for (int key=0; key<poskeys; key++) {
                                nrmKeyed[key].Add(nrm[key][(int)vix+0]);
                                nrmKeyed[key].Add(nrm[key][(int)vix+1]);
                                nrmKeyed[key].Add(nrm[key][(int)vix+2]);
                            }
                        }
					}

					// quad
                    if (toks.Length>4)
                    {
						// Faces with four or more corners produce the triangles (0,1,2) and
						// (0,2,3); only the first four corners are triangulated, and any later
						// corners still get vertex data.
						idx.Add(idxcount);
						idx.Add(idxcount + 1);
						idx.Add(idxcount + 2);
							
						idx.Add(idxcount);
						idx.Add(idxcount + 2);
						idx.Add(idxcount + 3);
					}
					else
					{
						idx.Add(idxcount);
						idx.Add(idxcount+1);
						idx.Add(idxcount+2);
					}

					// Advances by the full corner count, because every corner added a vertex, so
					// the next face's indices line up with its vertex data.
					idxcount += (uint)(toks.Length-1);
                }
            }
            
            // Appends the key blocks in key order, producing the block-after-block layout that
            // make and render expect. Without keys this loop does nothing and posi and nrmi are
            // already complete.
            for (int key=0; key<poskeys; key++) {
                posi.AddRange(posKeyed[key]);
                nrmi.AddRange(nrmKeyed[key]);
            }

            // A file without morph headers becomes a single key named "key0", matching the one-key
            // make overload.
            if (poskeys == 0)
            {
                posKeyNames.Add("key0");
                poskeys = 1;
            }
			
            // Positions are 3D and texture coordinates 2D.
            return Mesh.make(posdim, posi.ToArray(), txcdim, txc.ToArray(), nrmi.ToArray(), idx.ToArray(), poskeys, posKeyNames.ToArray());
		}
    }

    /// <summary>
    /// Pairs a mesh and a shader with per-draw inputs. Before each draw, setParams uploads the
    /// inputs and sets the shared depth and blend state, and then the mesh draws with the shader.
    /// </summary>
    [ComVisible(false)]
    public class Model
    {
        /// <summary>
        /// Named indices of the float parameters that setParam and setParamIfExists take.
        /// </summary>
        public static class Param
        {
            public const int enable_image_overlay = 10;
        }

        public Mesh mesh;
        public Shader shader;

        public Texture[] tex;
        public mat4[] mat;
        /// <summary>
        /// Float parameters sent to the shader's parameter uniforms by position; Param names index
        /// 10 of this array.
        /// </summary>
        public float[] p;
        /// <summary>
        /// Optional array sent as a whole to the uniform named "pArr"; null or empty skips the
        /// upload.
        /// </summary>
        public float[] pArr;

        /// <summary>
        /// Depth testing, depth writing and blendMode are applied per draw through the shared state
        /// caches in setParams.
        /// </summary>
        public bool depthTest;
        public bool depthWrite = true;
        /// <summary>
        /// 1 is additive, 2 is alpha blending, 3 is premultiplied alpha, 4 multiplies destination
        /// color by source color, and any other value disables blending.
        /// </summary>
        public uint blendMode;

        /// <summary>
        /// Only the mesh is checked; the arrays are stored by reference, so later changes to them
        /// affect this model. depthWrite always starts true, whatever the caller wants.
        /// </summary>
        public static Model make(Mesh amesh, Shader ashader, Texture[] atex, float[] ap, mat4[] amat, bool dt, uint bm)
        {
            if (amesh == null)
                throw new InvalidOperationException("Model.make: mesh is null");

            Model model = new Model();

            model.mesh = amesh;
            model.shader = ashader;
            model.tex = atex;
            model.p = ap;
            model.mat = amat;
            model.depthTest = dt;
            model.depthWrite = true;
            model.blendMode = bm;

            return model;
        }

        /// <summary>
        /// Uses the platform's resolution; when PlatformUserData is null, nothing is drawn.
        /// </summary>
        public void renderWithTime(double time)
        {
            var p = DemoPlayer.Instance.PlatformUserData;
            if (p != null) {
                this.renderWithTime(time, p.resolution.x, p.resolution.y);
            }
        }

        /// <summary>
        /// Sets the time, resolution and frame uniforms by name and draws. Unlike render, it does
        /// not call shader.bind, so the shader must already be current, and iGlobalTime and iTime
        /// get the same value.
        /// </summary>
        public void renderWithTime(double time, float resX, float resY)
        {
            if (DemoPlayer.Instance.PlatformUserData == null || this.shader == null) {
                return;
            }
            this.SetUniform2F("iResolution", resX, resY);
            this.SetUniform1F("iGlobalTime", (float)time);
            this.SetUniform1F("iTime", (float)time);
            this.SetUniform1I("iFrame", DemoPlayer.Instance.FrameCounter);
            this.setParams();
            this.mesh.render(this.shader);
        }
        
        /// <summary>
        /// These helpers set uniforms by name on the shader's program through the GL wrapper.
        /// </summary>
        private void SetUniform1F(string name, float value)
        {
            OpenGL.GL.SetUniform1F(this.shader.prg, name, value);
        }

        private void SetUniform2F(string name, float v0, float v1)
        {
            OpenGL.GL.SetUniform2F(this.shader.prg, name, v0, v1);
        }
        
        private void SetUniform1I(string name, int value)
        {
            OpenGL.GL.SetUniform1I(this.shader.prg, name, value);
        }

        /// <summary>
        /// Checks for a shader and mesh, logging an error and skipping the draw when either is
        /// missing, then binds the shader before uploading and drawing.
        /// </summary>
        public void render()
        {
            if (this.shader == null) {
                DemoPlayer.Instance.Log?.Error("Cannot render model since its shader field is not assigned");
                return;
            }
            if (this.mesh == null) {
                DemoPlayer.Instance.Log?.Error("Cannot render model since its mesh field is not assigned");
                return;
            }
            
            this.shader.bind();
            this.setParams();
            this.mesh.render(this.shader);
        }

        /// <summary>
        /// These caches are shared by all models and assume that GL state changes only through
        /// here. Their starting values match GL's defaults: blending off, depth test off, depth
        /// writes on.
        /// </summary>
        private static uint oldBlendMode = 0U;
        private static bool depthTestOn = false;
        private static bool depthWriteOn = true;
        /// <summary>
        /// Needs non-null tex, mat and p arrays. Each loop uploads only as many values as both the
        /// model and the shader have, so a model with 3 textures drawn with a shader that has 2
        /// texture uniforms sets only the first 2.
        /// </summary>
        private void setParams()
        {
            for (int i=0; i<System.Math.Min(this.tex.Length, this.shader.texUniIdx.Count); i++)
                this.shader.setTexture(i, this.tex[i].tex);
            for (int i=0; i<Math.Min(this.mat.Length, this.shader.matUniIdx.Count); i++)
                this.shader.setMatrix(i, this.mat[i]);
            for (int i=0; i<Math.Min(this.shader.pUniIdx.Count, this.p.Length); i++)
                this.shader.setParam(i, this.p[i]);
            // The uniform location is looked up by name each time this runs.
            if (this.pArr != null && this.pArr.Length != 0) {
                var arrayPosition = OpenGL.GL.GetUniformLocation(this.shader.prg, "pArr");
                OpenGL.GL.Uniform1fv(arrayPosition, (UInt32)this.pArr.Length, this.pArr);
            }

            // GL is called only when the requested state differs from the cached one, so models
            // drawn in a row with the same settings cause no state calls.
            if (this.depthTest) {
                if (!depthTestOn) {
                    OpenGL.GL.Enable(OpenGL.EnableCap.DepthTest);
                    depthTestOn = true;
                }
            } else {
                if (depthTestOn) {
                    OpenGL.GL.Disable(OpenGL.EnableCap.DepthTest);
                    depthTestOn = false;
                }
            }
            if (this.depthWrite) {
                if (!depthWriteOn) {
                    OpenGL.GL.DepthMask(OpenGL.Boole.True);
                    depthWriteOn = true;
                }
            } else {
                if (depthWriteOn) {
                    OpenGL.GL.DepthMask(OpenGL.Boole.False);
                    depthWriteOn = false;
                }
            }

            // A change in blend mode sets both the enable flag and the blend function, so the
            // cache only needs the mode number.
            if (this.blendMode != oldBlendMode) {
                switch(this.blendMode) {
                    case 1:  // additive
                        OpenGL.GL.Enable(OpenGL.EnableCap.Blend);
                        OpenGL.GL.BlendFunc(OpenGL.BlendCap.SrcAlpha, OpenGL.BlendCap.One);
                        break;
                    case 2:  // alpha blending src_alpha, one_minus_src_alpha
                        OpenGL.GL.Enable(OpenGL.EnableCap.Blend);
                        OpenGL.GL.BlendFunc(OpenGL.BlendCap.SrcAlpha, OpenGL.BlendCap.OneMinusSrcAlpha);
                        break;
                    case 3:  // premultiplied alpha one, one_minus_src_alpha
                        OpenGL.GL.Enable(OpenGL.EnableCap.Blend);
                        OpenGL.GL.BlendFunc(OpenGL.BlendCap.One, OpenGL.BlendCap.OneMinusSrcAlpha);
                        break;
                    case 4:
                        OpenGL.GL.Enable(OpenGL.EnableCap.Blend);
                        OpenGL.GL.BlendFunc(OpenGL.BlendCap.DstColor, OpenGL.BlendCap.Zero);
                        break;
                    // Mode 0 and any unknown value both disable blending.
                    default:
                        OpenGL.GL.Disable(OpenGL.EnableCap.Blend);
                        break;
                }

                oldBlendMode = this.blendMode;
            }
        }

        /// <summary>
        /// Throws when the index is past the array end; setMatrixIfExists ignores that case
        /// instead, and the other setter pairs behave the same way.
        /// </summary>
        public void setMatrix(uint idx, mat4 m)
        {
            if (idx<0 || idx>=this.mat.Length)
                throw new InvalidOperationException("trying to set matrix "+idx+" ("+this.mat.Length+" defined)");
            this.mat[idx] = m;
        }
        public void setMatrixIfExists(uint idx, mat4 m)
        {
            if (idx<0 || idx>=this.mat.Length)
                return;
            this.mat[idx] = m;
        }

        public void setParam(uint idx, float v)
        {
            if (idx<0 || idx>=this.p.Length)
                throw new InvalidOperationException("trying to set parameter "+idx+" ("+this.p.Length+" defined)");
            this.p[idx] = v;
        }
        public void setParamIfExists(uint idx, float v)
        {
            if (idx<0 || idx>=this.p.Length)
                return;
            this.p[idx] = v;
        }

        public void setTexture(uint idx, Texture v)
        {
            if (idx<0 || idx>=this.tex.Length)
                throw new InvalidOperationException("trying to set texture "+idx+" ("+this.tex.Length+" defined)");
            this.tex[idx] = v;
        }
        public void setTextureIfExists(uint idx, Texture v)
        {
            if (idx<0 || idx>=this.tex.Length)
                return;
            this.tex[idx] = v;
        }
        
        /// <summary>
        /// Stores the reference, so later changes to aData reach the next upload.
        /// </summary>
        public void setArrayData(float[] aData) {
            this.pArr = aData;
        }
    }

    /// <summary>
    /// Owns a framebuffer with multisampled color and depth renderbuffers. Drawing goes to it
    /// between bind and unbind, and blit resolves it into another framebuffer or the default one.
    /// </summary>
    [ComVisible(false)]
    public class MultisampleFramebuffer
    {
        /// <summary>
        /// Zero after discard; bind and unbind then treat this as the default framebuffer.
        /// </summary>
        public uint frameBuffer;
        public int width;
        public int height;
        private uint _colorBuffer;
        private uint _depthBuffer;
        /// <summary>
        /// Viewport saved by bind and restored by unbind, so each bind must be followed by one
        /// unbind before the next bind.
        /// </summary>
        private int[] _oldvp;

        private bool WouldLeak
        {
            get
            {
                return ((this.frameBuffer != 0U) || (this._colorBuffer != 0U) || (this._depthBuffer != 0U));
            }
        }

        /// <summary>
        /// Like the Mesh finalizer, this asks for discard to run before a frame and reports the
        /// framebuffer and both renderbuffers only if that request returns false.
        /// </summary>
        ~MultisampleFramebuffer()
        {
            if (this.WouldLeak && !DemoPlayer.Instance.RequestPreFrameExecution(new System.Action(this.discard)))
            {
                if (DemoPlayer.Instance.Log != null)
                {
                    DemoPlayer.Instance.Log.Error(string.Format("Detected leaks while collecting instance of type {0}:", GetType()));
                }
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Framebuffer, this.frameBuffer);
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Renderbuffer, this._colorBuffer);
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Renderbuffer, this._depthBuffer);
            }
        }

        /// <summary>
        /// Creates storage at the given size and sample count and checks completeness. It leaves
        /// the renderbuffer and framebuffer bindings at 0, and it throws when the driver reports
        /// the framebuffer as incomplete.
        /// </summary>
        public static MultisampleFramebuffer make(int samples, int ww, int hh)
        {
            // Sizes below 1 become 1, so a zero or negative size still yields valid storage.
            if (ww < 1) ww = 1;
            if (hh < 1) hh = 1;
            
            MultisampleFramebuffer f = new MultisampleFramebuffer();

            f.frameBuffer = OpenGL.GL.GenerateFramebuffer();

            f._oldvp = new int[4];

            f._colorBuffer = OpenGL.GL.GenerateRenderbuffer();
            OpenGL.GL.BindRenderbuffer(OpenGL.RenderbufferTarget.Renderbuffer, f._colorBuffer);
            // Both attachments use the same sample count and size, which a complete multisample
            // framebuffer requires.
            OpenGL.GL.RenderbufferStorageMultisample(OpenGL.RenderbufferTarget.Renderbuffer, samples, OpenGL.PixelInternalFormat.Rgba8, ww, hh);

            f._depthBuffer = OpenGL.GL.GenerateRenderbuffer();
            OpenGL.GL.BindRenderbuffer(OpenGL.RenderbufferTarget.Renderbuffer, f._depthBuffer);
            OpenGL.GL.RenderbufferStorageMultisample(OpenGL.RenderbufferTarget.Renderbuffer, samples, OpenGL.PixelInternalFormat.DepthComponent24, ww, hh);

            // Unbinds the renderbuffer so later renderbuffer calls elsewhere cannot change these
            // two by accident.
            OpenGL.GL.BindRenderbuffer(OpenGL.RenderbufferTarget.Renderbuffer, 0);

            f.width = ww;
            f.height = hh;

            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, f.frameBuffer);
            OpenGL.GL.FramebufferRenderbuffer(OpenGL.FramebufferTarget.Framebuffer, OpenGL.FramebufferAttachment.ColorAttachment0, OpenGL.RenderbufferTarget.Renderbuffer, f._colorBuffer);
            OpenGL.GL.FramebufferRenderbuffer(OpenGL.FramebufferTarget.Framebuffer, OpenGL.FramebufferAttachment.DepthAttachment, OpenGL.RenderbufferTarget.Renderbuffer, f._depthBuffer);
            
            // Completeness is checked while the framebuffer is bound, and that is why the bind
            // comes before the attachments and the check.
            if (OpenGL.GL.CheckFramebufferStatus(OpenGL.FramebufferTarget.Framebuffer) != OpenGL.FramebufferErrorCode.FramebufferComplete)
                throw new Exception("multisample framebuffer incomplete");

            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, 0);

            return f;
        }
        
        /// <summary>
        /// Clears whatever framebuffer is bound, so call bind first to clear this one. It also sets
        /// the GL clear color, which remains set for later clears.
        /// </summary>
        public void clear(float r, float g, float b, float a)
        {
            OpenGL.GL.ClearColor(r, g, b, a);
            OpenGL.GL.Clear(OpenGL.ClearBufferMask.ColorBufferBit | OpenGL.ClearBufferMask.DepthBufferBit);
        }
        public void clear(vec4 color)
        {
            this.clear(color.x, color.y, color.z, color.w);
        }

        /// <summary>
        /// Saves the current viewport and sets it to this framebuffer's size. With a zero handle,
        /// it binds the default framebuffer and leaves the viewport unchanged.
        /// </summary>
        public void bind()
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, this.frameBuffer);
            if (this.frameBuffer != 0) {
                OpenGL.GL.GetIntegerv(OpenGL.GetIntegerMode.Viewport, this._oldvp);
                OpenGL.GL.Viewport(0, 0, this.width, this.height);
            }
        }
        
        /// <summary>
        /// Resolves color and depth at the same size with nearest filtering. The target must be at
        /// least this size, and afterwards both bindings are 0, not what was bound before.
        /// </summary>
        public void blit(Framebuffer fb)
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.ReadFramebuffer, this.frameBuffer);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.DrawFramebuffer, fb.frameBuffer);
            OpenGL.GL.BlitFramebuffer(0, 0, width, height, 0, 0, width, height, OpenGL.ClearBufferMask.ColorBufferBit | OpenGL.ClearBufferMask.DepthBufferBit, OpenGL.TextureMinFilter.Nearest);

            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.ReadFramebuffer, 0);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.DrawFramebuffer, 0);
        }
        /// <summary>
        /// Resolves into the default framebuffer, the window, with the same size and bindings rules
        /// as the other overload.
        /// </summary>
        public void blit()
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.ReadFramebuffer, this.frameBuffer);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.DrawFramebuffer, 0);
            OpenGL.GL.BlitFramebuffer(0, 0, width, height, 0, 0, width, height, OpenGL.ClearBufferMask.ColorBufferBit | OpenGL.ClearBufferMask.DepthBufferBit, OpenGL.TextureMinFilter.Nearest);

            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.ReadFramebuffer, 0);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.DrawFramebuffer, 0);
        }
        
        /// <summary>
        /// Restores the viewport saved by the last bind; with a zero handle, it does nothing.
        /// </summary>
        public void unbind()
        {
            if (this.frameBuffer != 0) {
                OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, 0);
                OpenGL.GL.Viewport(this._oldvp[0], this._oldvp[1], this._oldvp[2], this._oldvp[3]);
            }
        }

        /// <summary>
        /// Binds the default framebuffer first so the one being deleted is not current. Zeroing
        /// each handle makes repeated calls harmless and clears WouldLeak.
        /// </summary>
        public void discard()
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, 0);
            if (this.frameBuffer != 0U)
            {
                OpenGL.GL.DeleteFramebuffer(this.frameBuffer);
                this.frameBuffer = 0U;
            }
            if (this._colorBuffer != 0U)
            {
                OpenGL.GL.DeleteRenderbuffer(this._colorBuffer);
                this._colorBuffer = 0U;
            }
            if (this._depthBuffer != 0U)
            {
                OpenGL.GL.DeleteRenderbuffer(this._depthBuffer);
                this._depthBuffer = 0U;
            }
        }
    }
}
