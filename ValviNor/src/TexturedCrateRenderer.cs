/*
 * Draws up to 36 pedestrians, crates and an optional board mesh into a swap chain's back buffer
 * with Direct3D 11. It uses one HLSL program that is compiled when the renderer is built. Each
 * mesh is split into one batch per material on first use and cached by object id. A batch holds a
 * vertex buffer, a texture view built from the mesh's mip data, and CPU copies of its vertices.
 * Draw creates the render target and depth buffer when they are missing, sets the whole pipeline,
 * then gives each chosen object one draw call per batch. ResetTarget drops the size-dependent
 * views, and Dispose releases every resource.
 */
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Size = System.Drawing.Size;

namespace ValviNor;
internal sealed class TexturedCrateRenderer : IDisposable
{
    readonly ID3D11Device device;
    readonly ID3D11DeviceContext context;
    readonly ID3D11VertexShader vertexShader;
    readonly ID3D11PixelShader pixelShader;
    readonly ID3D11InputLayout layout;
    readonly ID3D11Buffer constants;
    readonly ID3D11SamplerState sampler;
    readonly ID3D11RasterizerState rasterizer;
    readonly ID3D11BlendState blend;
    readonly ID3D11DepthStencilState depthState;
    /// <summary>
    /// Size-dependent resources. They are null until the first Draw and after ResetTarget, and Draw
    /// rebuilds all three together from the current swap chain buffer and size.
    /// </summary>
    ID3D11RenderTargetView? target;
    ID3D11Texture2D? depth;
    ID3D11DepthStencilView? depthView;
    /// <summary>
    /// Field order matches the input layout offsets: position at byte 0, UV at 12 and color at 20.
    /// That gives a 36-byte stride, which is passed to IASetVertexBuffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Vertex
    {
        public Vector3 Position;
        public Vector2 UV;
        public Vector4 Color;
    }
    /// <summary>
    /// Mirrors the cbuffer: a 64-byte matrix plus a 16-byte tint, 80 bytes in all. Tint.x is
    /// opacity, Tint.y is the ghost blend and Tint.w says whether texture alpha counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Constants { public Matrix4x4 WorldCamera; public Vector4 Tint; }
    /// <summary>
    /// Vertices are unindexed, three per face. Indices[i] holds the source-mesh vertex index behind
    /// slot i, so a pose can refresh positions in place. Disposing a batch releases its GPU buffer
    /// and texture view.
    /// </summary>
    sealed record Batch(ID3D11Buffer Buffer, uint Count, ID3D11ShaderResourceView Texture, CrateMaterial Material, bool Alpha, int[] Indices, Vertex[] Vertices): IDisposable {
        public void Dispose() { Buffer.Dispose(); Texture.Dispose(); }
    }
    sealed record Model(CrateMesh Source, Batch[] Batches): IDisposable {
        public void Dispose() { foreach (var batch in Batches) batch.Dispose(); }
    }
    /// <summary>
    /// Keyed by object id. An entry is reused only while it still refers to the same CrateMesh
    /// instance.
    /// </summary>
    readonly Dictionary<int, Model> models = [];

    internal TexturedCrateRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device; this.context = context;
        // The vertex shader transforms each point into camera space and divides by z. After the
        // divide, x becomes 2x/z-1 and y becomes 1-2y/z, so a point with c.x/c.z = 0.5 lands at
        // the horizontal center. The pixel shader scales alpha by opacity and uses texture alpha
        // only when Tint.w is 1. It discards pixels whose alpha is below 0.03, blends color toward
        // a fixed blue by Tint.y, and outputs color premultiplied by alpha.
        var vertexShaderCode = Compile("""
cbuffer Frame : register(b0) { row_major float4x4 WorldCamera; float4 Tint; };
Texture2D Skin : register(t0); SamplerState Filter : register(s0);
struct Input {float3 p:POSITION;float2 uv:TEXCOORD;float4 color:COLOR;};
struct Output {float4 p:SV_POSITION;float2 uv:TEXCOORD;float4 color:COLOR;};
Output VS(Input v) {
  Output o; float3 c=mul(float4(v.p,1),WorldCamera).xyz;
  o.p=float4(2*c.x-c.z,c.z-2*c.y,c.z*1.00002-.100002,c.z);
  o.uv=v.uv;o.color=v.color;return o;
}
float4 PS(Output v):SV_TARGET {
  float4 t=Skin.Sample(Filter,v.uv);float alpha=lerp(1,t.a,Tint.a)*Tint.x;clip(alpha-.03);
  return float4(lerp(t.rgb,float3(.5,.8,1),Tint.y)*alpha,alpha);
}
""", "VS", "vs_5_0");
        // Compiles the same source again with the PS entry point. Both stages therefore share one
        // cbuffer and struct layout.
        var pixelShaderCode = Compile("""
cbuffer Frame : register(b0) { row_major float4x4 WorldCamera; float4 Tint; };
Texture2D Skin : register(t0); SamplerState Filter : register(s0);
struct Input {float3 p:POSITION;float2 uv:TEXCOORD;float4 color:COLOR;};
struct Output {float4 p:SV_POSITION;float2 uv:TEXCOORD;float4 color:COLOR;};
Output VS(Input v) {
  Output o; float3 c=mul(float4(v.p,1),WorldCamera).xyz;
  o.p=float4(2*c.x-c.z,c.z-2*c.y,c.z*1.00002-.100002,c.z);
  o.uv=v.uv;o.color=v.color;return o;
}
float4 PS(Output v):SV_TARGET {
  float4 t=Skin.Sample(Filter,v.uv);float alpha=lerp(1,t.a,Tint.a)*Tint.x;clip(alpha-.03);
  return float4(lerp(t.rgb,float3(.5,.8,1),Tint.y)*alpha,alpha);
}
""", "PS", "ps_5_0");
        vertexShader = device.CreateVertexShader(vertexShaderCode);
        pixelShader = device.CreatePixelShader(pixelShaderCode);
        // The input layout is validated against the vertex shader bytecode, so the semantics here
        // must match the shader's Input struct.
        layout = device.CreateInputLayout([
            new("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new("TEXCOORD", 0, Format.R32G32_Float, 12, 0),
            new("COLOR", 0, Format.R32G32B32A32_Float, 20, 0)
        ], vertexShaderCode);
        constants = device.CreateBuffer((uint)Marshal.SizeOf<Constants>(), BindFlags.ConstantBuffer);
        sampler = device.CreateSamplerState(new SamplerDescription {
            Filter = Filter.Anisotropic, AddressU = TextureAddressMode.Wrap, AddressV = TextureAddressMode.Wrap,
            AddressW = TextureAddressMode.Wrap, MaxAnisotropy = 8, MinLOD = 0, MaxLOD = float.MaxValue,
            ComparisonFunc = ComparisonFunction.Never
        });
        rasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthClipEnable = true });
        blend = device.CreateBlendState(BlendDescription.AlphaBlend);
        depthState = device.CreateDepthStencilState(new DepthStencilDescription {
            DepthEnable = true, DepthWriteMask = DepthWriteMask.All,
            DepthFunc = ComparisonFunction.LessEqual, StencilEnable = false
        });
    }

    /// <summary>
    /// When there is no source, a 1x1 opaque white RGBA texture is used, so untextured materials
    /// sample as white. Each mip array is pinned only until the immutable texture has been created
    /// from it, and the finally block unpins every array even if creation throws.
    /// </summary>
    ID3D11ShaderResourceView Texture(CrateTexture? source)
    {
        source ??= new(1, 1, Format.R8G8B8A8_UNorm, false, [[255, 255, 255, 255]]);
        List<GCHandle> pins = [];
        try
        {
            var data = new SubresourceData[source.Mips.Length];
            for (int level = 0; level < data.Length; level++)
            {
                var handle = GCHandle.Alloc(source.Mips[level], GCHandleType.Pinned);
                pins.Add(handle);
                // Row pitch for RGBA is width times 4, so a 256-wide image at level 2 gives 64*4 =
                // 256 bytes. Block formats count 4-pixel-wide blocks, at 8 bytes for BC1 and 16
                // bytes otherwise. A 256-wide BC1 level 0 gives 64*8 = 512 bytes.
                uint pitch = source.Format == Format.R8G8B8A8_UNorm
                    ? (uint)Math.Max(1, source.Width >> level) * 4
                    : (uint)(Math.Max(1, ((source.Width >> level) + 3) / 4) * (source.Format == Format.BC1_UNorm ? 8 : 16));
                data[level] = new(handle.AddrOfPinnedObject(), pitch, (uint)source.Mips[level].Length);
            }
            var description = new Texture2DDescription {
                Width = (uint)source.Width, Height = (uint)source.Height, MipLevels = (uint)data.Length, ArraySize = 1,
                Format = source.Format, SampleDescription = new(1, 0), Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource
            };
            // The Texture2D itself is released right away. The returned view keeps its own
            // reference to the texture.
            using var texture = device.CreateTexture2D(description, data);
            return device.CreateShaderResourceView(texture);
        }
        finally { foreach (var handle in pins) handle.Free(); }
    }

    /// <summary>
    /// Returns the cached model when the mesh instance is unchanged. Otherwise it disposes the old
    /// entry and builds one batch per material group. If any batch fails, the batches already built
    /// are disposed and the exception is rethrown.
    /// </summary>
    Model GetModel(int id, CrateMesh source)
    {
        if (models.TryGetValue(id, out var cached) && ReferenceEquals(cached.Source, source)) return cached;
        cached?.Dispose();
        List<Batch> batches = [];
        try
        {
            foreach (var group in source.Faces.GroupBy(f => f.Material))
            {
            var material = source.Materials[group.Key];
            var vertices = new List<Vertex>();
            foreach (var face in group) foreach (int i in new[] { face.Vertex0, face.Vertex1, face.Vertex2 })
                vertices.Add(new() { Position = source.Vertices[i], UV = source.UV[i], Color = source.Colors[i] });
            // A material whose texture key is absent leaves image null, and Texture then supplies
            // white. The batch is marked alpha only if the image says so.
            source.Textures.TryGetValue(material.Texture, out var image);
            var vertexArray = vertices.ToArray();
            var indexArray = group.SelectMany(f => new[] { f.Vertex0, f.Vertex1, f.Vertex2 }).ToArray();
            var buffer = device.CreateBuffer(vertexArray, BindFlags.VertexBuffer);
            // If texture creation throws, this buffer is not yet owned by a batch, so it is
            // released here before rethrowing.
            try
            {
                batches.Add(new(buffer, (uint)vertices.Count, Texture(image), material, image?.Alpha == true, indexArray, vertexArray));
            }
            catch
            {
                buffer.Dispose();
                throw;
            }
        }
            var model = new Model(source, [.. batches]);
            models[id] = model;
            return model;
        }
        catch
        {
            foreach (var batch in batches) batch.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the objects that were actually drawn. The camera array is read as a 4x4 matrix whose
    /// fourth column is forced to 0,0,0,1, so elements 3, 7, 11 and 15 are ignored. The size must
    /// match the swap chain buffer whenever the target gets rebuilt.
    /// </summary>
    internal HashSet<GameObject> Draw(IEnumerable<GameObject> objects, float[] camera, Size size, IDXGISwapChain1 swapChain,
        CrateMesh? boardMesh = null)
    {
        if (target is null)
        {
            using var back = swapChain.GetBuffer<ID3D11Texture2D>(0);
            target = device.CreateRenderTargetView(back);
            depth = device.CreateTexture2D(new Texture2DDescription {
                Width = (uint)size.Width, Height = (uint)size.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.D32_Float, SampleDescription = new(1, 0), Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil
            });
            depthView = device.CreateDepthStencilView(depth);
        }
        HashSet<GameObject> drawn = [];
        // Face budgets per frame, kept separately for crates and pedestrians.
        int crateBudget = 12_000, pedBudget = 78_000;
        try
        {
            context.OMSetRenderTargets(target, depthView!);
            context.ClearDepthStencilView(depthView!, DepthStencilClearFlags.Depth, 1, 0);
            context.RSSetViewport(0, 0, size.Width, size.Height);
            context.RSSetState(rasterizer);
            context.OMSetDepthStencilState(depthState);
            context.OMSetBlendState(blend);
            context.IASetInputLayout(layout);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(vertexShader);
            context.PSSetShader(pixelShader);
            context.VSSetConstantBuffer(0, constants);
            context.PSSetConstantBuffer(0, constants);
            context.PSSetSampler(0, sampler);
            var view = new Matrix4x4(camera[0], camera[1], camera[2], 0, camera[4], camera[5], camera[6], 0,
                camera[8], camera[9], camera[10], 0, camera[12], camera[13], camera[14], 1);
            // Pedestrians are drawn first, then other objects by ascending distance, capped at 36.
            // Non-pedestrians also need a model transform.
            foreach (var o in objects.Where(o => o.PedPose is not null ||
                ((CannibalZone.IsCrate(o.Id) || o.Id == 12423 && boardMesh is not null) && o.ModelTransform is not null))
                .OrderBy(o => !o.IsPed).ThenBy(o => o.Distance).Take(36))
            {
                CrateMesh mesh;
                if (o.PedPose is {} pose) mesh = pose.Mesh;
                else if (o.Id == 12423 && boardMesh is not null) mesh = boardMesh;
                else if (!CrateModels.TryGet(o.Id, out mesh)) continue;
                // An object whose faces exceed the remaining budget is skipped, but later smaller
                // ones can still fit. For example, crates with 5,000, 8,000 and 4,000 faces leave
                // 7,000 after the first. The second is skipped, and the third leaves 3,000.
                if (o.IsPed)
                {
                    if (mesh.Faces.Length > pedBudget) continue;
                    pedBudget -= mesh.Faces.Length;
                }
                else if (mesh.Faces.Length <= crateBudget) crateBudget -= mesh.Faces.Length;
                else continue;
                var model = GetModel(o.Id, mesh);
                foreach (var batch in model.Batches)
                {
                    // Posed vertices are copied into each expanded slot and uploaded before the
                    // draw. Posed meshes then use an identity world matrix, so their positions go
                    // straight through the view.
                    if (o.PedPose is { } pedPose)
                    {
                        for (int i = 0; i < batch.Indices.Length; i++)
                            batch.Vertices[i].Position = pedPose.Vertices[batch.Indices[i]];
                        context.UpdateSubresource(batch.Vertices, batch.Buffer);
                    }
                    // Model times view applies the object transform first, matching the shader's
                    // row-vector mul.
                    var data = new Constants { WorldCamera = (o.PedPose is not null ? Matrix4x4.Identity : o.ModelTransform!.Value) * view,
                        Tint = new(o.PedPose?.Opacity ?? 1, o.PedPose?.Ghost == true ? 1 : 0, 0, batch.Alpha ? 1 : 0) };
                    context.UpdateSubresource(ref data, constants);
                    context.IASetVertexBuffer(0, batch.Buffer, (uint)Marshal.SizeOf<Vertex>());
                    context.PSSetShaderResource(0, batch.Texture);
                    context.Draw(batch.Count, 0);
                }
                drawn.Add(o);
            }
        }
        finally { context.ClearState(); context.Flush(); }
        return drawn;
    }

    /// <summary>
    /// Call this before resizing the swap chain. The next Draw recreates the target and depth
    /// buffer at the size it is given.
    /// </summary>
    internal void ResetTarget()
    {
        target?.Dispose(); target = null;
        depthView?.Dispose(); depthView = null;
        depth?.Dispose(); depth = null;
    }

    public void Dispose()
    {
        ResetTarget();
        foreach (var model in models.Values) model.Dispose();
        models.Clear();
        depthState.Dispose(); blend.Dispose(); rasterizer.Dispose();
        sampler.Dispose(); constants.Dispose(); layout.Dispose(); pixelShader.Dispose(); vertexShader.Dispose();
    }

    /// <summary>
    /// Mirrors ID3DBlob's first two methods in vtable order, which is all Compile needs to read
    /// bytecode or error text.
    /// </summary>
    [ComImport, Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface Blob
    {
        [PreserveSig] IntPtr GetBufferPointer();
        [PreserveSig] UIntPtr GetBufferSize();
    }
    [DllImport("d3dcompiler_47.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, PreserveSig = true)]
    private static extern int D3DCompile(byte[] source, UIntPtr length, [MarshalAs(UnmanagedType.LPStr)] string? name,
        IntPtr defines, IntPtr include, [MarshalAs(UnmanagedType.LPStr)] string entry,
        [MarshalAs(UnmanagedType.LPStr)] string target, uint flags, uint flags2, out Blob code, out Blob? errors);
    /// <summary>
    /// Returns the compiled bytecode. When compiling fails, it throws with the compiler's error
    /// text if any was produced. Both blobs are released in every case.
    /// </summary>
    static byte[] Compile(string text, string entry, string target)
    {
        byte[] source = Encoding.UTF8.GetBytes(text);
        int hr = D3DCompile(source, (UIntPtr)source.Length, null, 0, 0, entry, target, 1 << 15, 0, out Blob code, out Blob? errors);
        try
        {
            if (hr < 0 || code is null)
                throw new InvalidOperationException(errors is null ? "Crate shader compilation failed"
                    : Marshal.PtrToStringAnsi(errors.GetBufferPointer(), (int)errors.GetBufferSize()));
            var bytes = new byte[(int)code.GetBufferSize()];
            Marshal.Copy(code.GetBufferPointer(), bytes, 0, bytes.Length);
            return bytes;
        }
        finally { if (code is not null) Marshal.ReleaseComObject(code); if (errors is not null) Marshal.ReleaseComObject(errors); }
    }
}
