using System;
using System.Numerics;
using ImGuiNET;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZalmeTro.Guest.App;

/// <summary>
/// ImGui draw-data submission (the Dear ImGui DX11 backend's RenderDrawData) and device-object recreation.
/// </summary>
public partial class ImGuiRenderer
{
    /// <summary>
    /// Uploads the frame's vertices/indices (growing the buffers as needed), sets the orthographic projection
    /// and draws every command with its scissor rectangle and texture (TextureId = shader resource view).
    /// </summary>
    private unsafe void RenderImDrawData(ImDrawDataPtr drawData, ID3D11RenderTargetView renderTargetView)
    {
        // Nothing to draw into while the display is empty (minimized).
        if (drawData.DisplaySize.X <= 0.0f || drawData.DisplaySize.Y <= 0.0f || drawData.CmdListsCount == 0)
        {
            return;
        }

        if (vertexBuffer == null || vertexBufferSize < drawData.TotalVtxCount)
        {
            vertexBuffer?.Dispose();
            vertexBufferSize = drawData.TotalVtxCount + 5000;
            vertexBuffer = device.CreateBuffer(new BufferDescription(
                (uint)(vertexBufferSize * sizeof(ImDrawVert)),
                BindFlags.VertexBuffer,
                ResourceUsage.Dynamic,
                CpuAccessFlags.Write));
        }

        if (indexBuffer == null || indexBufferSize < drawData.TotalIdxCount)
        {
            indexBuffer?.Dispose();
            indexBufferSize = drawData.TotalIdxCount + 10000;
            indexBuffer = device.CreateBuffer(new BufferDescription(
                (uint)(indexBufferSize * sizeof(ushort)),
                BindFlags.IndexBuffer,
                ResourceUsage.Dynamic,
                CpuAccessFlags.Write));
        }

        // Upload vertex/index data into a single contiguous GPU buffer each.
        MappedSubresource vertexResource = context.Map(vertexBuffer, MapMode.WriteDiscard);
        MappedSubresource indexResource = context.Map(indexBuffer, MapMode.WriteDiscard);
        var vertexDest = (ImDrawVert*)vertexResource.DataPointer;
        var indexDest = (ushort*)indexResource.DataPointer;
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            ImDrawListPtr cmdList = drawData.CmdListsRange[n];
            int vertexBytes = cmdList.VtxBuffer.Size * sizeof(ImDrawVert);
            int indexBytes = cmdList.IdxBuffer.Size * sizeof(ushort);
            Buffer.MemoryCopy((void*)cmdList.VtxBuffer.Data, vertexDest, vertexBytes, vertexBytes);
            Buffer.MemoryCopy((void*)cmdList.IdxBuffer.Data, indexDest, indexBytes, indexBytes);
            vertexDest += cmdList.VtxBuffer.Size;
            indexDest += cmdList.IdxBuffer.Size;
        }
        context.Unmap(vertexBuffer, 0);
        context.Unmap(indexBuffer, 0);

        // Orthographic projection: DisplayPos is the top-left of the visible space (0,0 for a single viewport).
        MappedSubresource constantResource = context.Map(constantBuffer, MapMode.WriteDiscard);
        float left = drawData.DisplayPos.X;
        float right = drawData.DisplayPos.X + drawData.DisplaySize.X;
        float top = drawData.DisplayPos.Y;
        float bottom = drawData.DisplayPos.Y + drawData.DisplaySize.Y;
        var projection = (float*)constantResource.DataPointer;
        projection[0] = 2.0f / (right - left); projection[1] = 0.0f; projection[2] = 0.0f; projection[3] = 0.0f;
        projection[4] = 0.0f; projection[5] = 2.0f / (top - bottom); projection[6] = 0.0f; projection[7] = 0.0f;
        projection[8] = 0.0f; projection[9] = 0.0f; projection[10] = 0.5f; projection[11] = 0.0f;
        projection[12] = (right + left) / (left - right); projection[13] = (top + bottom) / (bottom - top); projection[14] = 0.5f; projection[15] = 1.0f;
        context.Unmap(constantBuffer, 0);

        context.OMSetRenderTargets(renderTargetView, null);
        SetupRenderState(drawData);
        context.IASetVertexBuffer(0, vertexBuffer, (uint)sizeof(ImDrawVert), 0);
        context.IASetIndexBuffer(indexBuffer, Format.R16_UInt, 0);
        // Video converters share the context: no geometry/tessellation stages in the UI pass.
        context.GSSetShader(null);
        context.HSSetShader(null);
        context.DSSetShader(null);

        int globalIndexOffset = 0;
        int globalVertexOffset = 0;
        Vector2 clipOffset = drawData.DisplayPos;
        IntPtr boundTexture = IntPtr.Zero;
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            ImDrawListPtr cmdList = drawData.CmdListsRange[n];
            for (int i = 0; i < cmdList.CmdBuffer.Size; i++)
            {
                ImDrawCmdPtr cmd = cmdList.CmdBuffer[i];
                if (cmd.UserCallback != IntPtr.Zero)
                {
                    // ImDrawCallback_ResetRenderState (-1) asks for the render state to be set up again.
                    if (cmd.UserCallback == new IntPtr(-1))
                    {
                        SetupRenderState(drawData);
                        context.IASetVertexBuffer(0, vertexBuffer, (uint)sizeof(ImDrawVert), 0);
                        context.IASetIndexBuffer(indexBuffer, Format.R16_UInt, 0);
                        boundTexture = IntPtr.Zero;
                    }
                    else
                    {
                        ((delegate* unmanaged[Cdecl]<ImDrawList*, ImDrawCmd*, void>)cmd.UserCallback)(cmdList.NativePtr, cmd.NativePtr);
                    }
                    continue;
                }

                // Project the clip rectangle into framebuffer space; skip what is clipped away entirely.
                var clipMin = new Vector2(cmd.ClipRect.X - clipOffset.X, cmd.ClipRect.Y - clipOffset.Y);
                var clipMax = new Vector2(cmd.ClipRect.Z - clipOffset.X, cmd.ClipRect.W - clipOffset.Y);
                if (clipMax.X <= clipMin.X || clipMax.Y <= clipMin.Y)
                {
                    continue;
                }

                context.RSSetScissorRect(new RawRect((int)clipMin.X, (int)clipMin.Y, (int)clipMax.X, (int)clipMax.Y));

                IntPtr texture = cmd.GetTexID();
                if (texture != boundTexture)
                {
                    // The texture id is the native ID3D11ShaderResourceView pointer: wrap it without taking
                    // ownership (the wrapper is never disposed, so no reference is released).
                    context.PSSetShaderResource(0, new ID3D11ShaderResourceView(texture));
                    boundTexture = texture;
                }

                context.DrawIndexed(cmd.ElemCount, (uint)(cmd.IdxOffset + globalIndexOffset), (int)(cmd.VtxOffset + globalVertexOffset));
            }

            globalIndexOffset += cmdList.IdxBuffer.Size;
            globalVertexOffset += cmdList.VtxBuffer.Size;
        }
    }

    /// <summary>
    /// Moves the renderer to a new device after a device loss: the ImGui context, fonts and style stay;
    /// shaders, states, buffers and the font texture are created again on the new device.
    /// </summary>
    public void RecreateDeviceObjects(ID3D11Device newDevice, ID3D11DeviceContext newContext)
    {
        fontTextureView?.Dispose();
        fontTextureView = null;
        fontTexture?.Dispose();
        fontTexture = null;
        samplerState?.Dispose();
        depthStencilState?.Dispose();
        rasterizerState?.Dispose();
        blendState?.Dispose();
        indexBuffer?.Dispose();
        indexBuffer = null;
        vertexBuffer?.Dispose();
        vertexBuffer = null;
        constantBuffer?.Dispose();
        inputLayout?.Dispose();
        pixelShader?.Dispose();
        vertexShader?.Dispose();

        device = newDevice;
        context = newContext;
        CreateDeviceObjects();
        CreateFontTexture();
        Console.WriteLine("[ImGuiRenderer] Device objects recreated");
    }
}
