/*
 * Wraps WPF's D3DImage so a Direct3D 11 texture can be shown. SetBackBuffer accepts only textures
 * created with the Shared option flag, passes them to DX9DeviceManager.CreateSharedTexture, and
 * sets the top surface of the resulting shared texture as the image's back buffer. Invalidate
 * marks the whole image dirty, but only after a back buffer has been set. Construction calls
 * DX9DeviceManager.Create, and Dispose clears the back buffer and then calls
 * DX9DeviceManager.Free.
 */
using SlimDX.Direct3D11;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace GURU2.DirectX
{
    internal class ManagedDX9Image : D3DImage, IDisposable
    {
        /// <summary>
        /// Stays false until a shared texture has been set, which keeps Invalidate from touching an
        /// image with no back buffer.
        /// </summary>
        private bool BackBufferSet = false;

        public ManagedDX9Image()
        {
            DX9DeviceManager.Create();
        }

        public void Invalidate()
        {
            if(DX9DeviceManager.SharedTexture != null && BackBufferSet == true)
            {
                // D3DImage needs Lock and Unlock around dirty-rectangle updates; the whole image
                // area is marked each time.
                Lock();
                AddDirtyRect(new Int32Rect(0, 0, PixelWidth, PixelHeight));
                Unlock();
            }
        }

        public void SetBackBuffer(Texture2D texture)
        {
            // The previous shared texture is released first on every path, including a null
            // texture.
            DX9DeviceManager.DisposeSharedTexture();

            if (texture != null)
            {
                // A texture without the Shared flag is rejected with an exception.
                if (IsShared(texture) == false)
                    throw new AccessViolationException();

                DX9DeviceManager.CreateSharedTexture(texture);
                // If no shared texture resulted, the back buffer is left as it was.
                if (DX9DeviceManager.SharedTexture == null)
                    return;

                using (var surface = DX9DeviceManager.SharedTexture.GetSurfaceLevel(0))
                {
                    try
                    {
                        Lock();
                        SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.ComPointer);
                        Unlock();
                    }
                    catch (Exception e) { Program.Print(Color.Red, "D3D9", e.Message + ": " + e.StackTrace); }
                }

                BackBufferSet = true;
            }
            else
            {
                // null texture pointer, lost resource
                try
                {
                    Lock();
                    // Passing IntPtr.Zero detaches the image from any surface.
                    SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                    Unlock();
                }
                catch (Exception e)
                {
                    Program.Print(Color.Red, "D3D9", e.Message + ": " + e.StackTrace);
                }
            }
        }

        public void Dispose()
        {
            SetBackBuffer(null);
            DX9DeviceManager.Free();
        }

        private static bool IsShared(Texture2D texture)
        {
            return (texture.Description.OptionFlags & ResourceOptionFlags.Shared) != 0;
        }
    }
}
