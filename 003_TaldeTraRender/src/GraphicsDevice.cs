using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace TaldeTra.Render;

/// <summary>A Direct3D 11 device together with its immediate context.
/// Everything that renders goes through one device.</summary>
public sealed class GraphicsDevice : IDisposable
{
    private GraphicsDevice(ID3D11Device device, ID3D11DeviceContext context, bool isSoftware)
    {
        Device = device;
        Context = context;
        IsSoftware = isSoftware;
    }

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }

    /// <summary>True when no hardware adapter was available and Direct3D's WARP
    /// software rasterizer is used instead — slower, but behaves identically.</summary>
    public bool IsSoftware { get; }

    /// <summary>Create a device, preferring the hardware adapter and falling back
    /// to the software rasterizer where no GPU is available.</summary>
    public static GraphicsDevice Create(bool forceSoftware = false)
    {
        // Only feature levels 11_1 and 11_0 are requested, so a hardware adapter below 11_0 fails
        // here and the software rasterizer is used instead.
        FeatureLevel[] levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];

        if (!forceSoftware)
        {
            var hardware = D3D11.D3D11CreateDevice(null, DriverType.Hardware,
                DeviceCreationFlags.BgraSupport, levels, out ID3D11Device? device, out ID3D11DeviceContext? context);
            // A failed hardware attempt is not thrown. Execution falls through to the software
            // device instead.
            if (hardware.Success && device is not null && context is not null)
                return new GraphicsDevice(device, context, isSoftware: false);
        }

        // CheckError throws if the software device also fails, so the null-forgiving operators
        // below only run after success.
        D3D11.D3D11CreateDevice(null, DriverType.Warp, DeviceCreationFlags.BgraSupport,
            levels, out ID3D11Device? fallback, out ID3D11DeviceContext? fallbackContext).CheckError();
        return new GraphicsDevice(fallback!, fallbackContext!, isSoftware: true);
    }

    public void Dispose()
    {
        try
        {
            // ClearState unbinds everything from the pipeline and Flush submits queued work, both
            // before the objects are released.
            Context.ClearState();
            Context.Flush();
        }
        catch
        {
            // The device may already be gone. Releasing the resources is what matters.
        }

        // Each release has its own try, so a throw from the context still lets the device be
        // released. The context goes before the device that owns it.
        try
        {
            Context.Dispose();
        }
        catch
        {
        }

        try
        {
            Device.Dispose();
        }
        catch
        {
        }
    }
}
