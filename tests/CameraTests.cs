using System.Drawing;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Camera.Brands;
using NorlaZa.Borne.Camera.Nikon;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Stubs;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class CameraTests : IDisposable
{
    private readonly DataFolder _data = new();
    /// <summary>
    /// Plug replaces this static factory for every test, so the real one is kept here and put back
    /// in Dispose.
    /// </summary>
    private readonly Func<Guid, object> _realWpd = MtpDevice.CreateObject;

    public void Dispose()
    {
        MtpDevice.CreateObject = _realWpd;
        // Validated is static too; resetting it keeps a later test from starting with the probe
        // already passed.
        NikonProbe.Validated = false;
        _data.Dispose();
    }

    private static StandInCamera Plug(CameraBrand brand, params ushort[] lacking)
    {
        var camera = new StandInCamera(brand, lacking);
        MtpDevice.CreateObject = new StandInWpd(camera).Create;
        return camera;
    }

    private static Size SizeOf(byte[] jpeg)
    {
        // Checks the JPEG start-of-image marker before decoding, so a non-JPEG fails here rather
        // than in GDI+.
        Assert.True(jpeg is [0xFF, 0xD8, 0xFF, ..]);
        using var image = Image.FromStream(new MemoryStream(jpeg));
        return image.Size;
    }

    private static void WaitReady(CameraService service)
    {
        // Polls for at most 100 × 50 ms, which is 5 s.
        for (int i = 0; i < 100 && service.State != CameraState.Ready; i++) Thread.Sleep(50);
        Assert.Equal(CameraState.Ready, service.State);
    }

    [Fact]
    public async Task DemoCameraComesReady_CapturesItsSize_StreamsLiveView_AndRefusesASecondPendingCapture()
    {
        using var service = new CameraService("démo");
        WaitReady(service);
        Assert.Equal("Appareil de démonstration", service.DeviceName);

        // Hold the camera thread in a job so the first capture stays pending.
        using var started = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The job blocks the camera thread until release is set. Waiting on started ensures both
        // captures are queued while the first one is still pending.
        var job = service.RunOnCameraAsync(d => { started.Set(); release.Wait(); return 0; });
        started.Wait();
        var first = service.CaptureAsync();
        // A capture requested while another is pending must fail with InvalidOperationException.
        // The first one still completes.
        var second = service.CaptureAsync();
        release.Set();
        await Assert.ThrowsAsync<InvalidOperationException>(() => second);
        Assert.Equal(new Size(3000, 2000), SizeOf(await first));

        var frames = new TaskCompletionSource<byte[]>();
        service.LiveViewFrame += f => frames.TrySetResult(f);
        service.SetLiveView(true);
        // The timeout makes a missing live-view frame fail the test instead of hanging it.
        Assert.Equal(new Size(960, 640), SizeOf(await frames.Task.WaitAsync(TimeSpan.FromSeconds(10))));
    }


    [Fact]
    public async Task NikonModeConnectsTheNikon_ReadsBatteryAndASetting_AndDropsItWhenUnplugged()
    {
        var camera = Plug(CameraBrand.Nikon);
        NikonProbe.Validated = true;   // la sonde en processus séparé a déjà réussi
        using var service = new CameraService("nikon");
        WaitReady(service);
        Assert.Equal("Nikon D750", service.DeviceName);
        Assert.Equal(80, service.BatteryLevel);
        var settings = await service.RunOnCameraAsync(d => d.ReadSettings());
        Assert.Equal(200, settings.Single(s => s.Code == CameraSettings.Iso).Current);

        // The driver's failure comes back as a COM error, which the service takes for a disconnection.
        camera.Unplugged = true;
        await Assert.ThrowsAsync<CameraDisconnectedException>(() => service.CaptureAsync());
        // The drop to Disconnected happens after the failed capture, so this polls for at most 2
        // s.
        for (int i = 0; i < 40 && service.State != CameraState.Disconnected; i++) Thread.Sleep(50);
        Assert.Equal(CameraState.Disconnected, service.State);
    }

    [Fact]
    public async Task NikonModeCapturesTheStandInJpeg()
    {
        var camera = Plug(CameraBrand.Nikon);
        NikonProbe.Validated = true;
        using var service = new CameraService("nikon");
        WaitReady(service);
        var jpeg = await service.CaptureAsync().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(new Size(StandInCamera.PhotoWidth, StandInCamera.PhotoHeight), SizeOf(jpeg));
        Assert.Equal(1, camera.Shots);
    }

    [Theory]
    [InlineData((int)CameraBrand.Canon, CameraSettings.CanonIso, 0x60, (ushort)0x9116)]
    [InlineData((int)CameraBrand.Sony, CameraSettings.FNumber, 800, (ushort)0x9201)]
    [InlineData((int)CameraBrand.Fujifilm, CameraSettings.Iso, 400, (ushort)0x100E)]
    public void EachBrandConnects_Captures_AppliesASetting_AndIsRefusedWithoutItsKeyOperation(int brandCode, ushort setting, long value, ushort required)
    {
        var brand = (CameraBrand)brandCode;
        static ICameraDevice? Connect(CameraBrand b) => b switch
        {
            CameraBrand.Canon => CanonCamera.TryConnect(),
            CameraBrand.Sony => SonyCamera.TryConnect(),
            _ => GenericPtpCamera.TryConnect(b),
        };

        var camera = Plug(brand);
        using (var device = Connect(brand))
        {
            Assert.NotNull(device);
            // For Fujifilm, the description's prefix is not the enum name.
            Assert.StartsWith(brand == CameraBrand.Fujifilm ? "Fujifilm" : brand.ToString(), device.Description);
            Assert.Equal(new Size(StandInCamera.PhotoWidth, StandInCamera.PhotoHeight), SizeOf(device.Capture()));
            Assert.Null(device.ApplySetting(setting, value));
            Assert.Equal(value, camera.Value(setting));
        }
        // Disposing the device closes the camera's session.
        Assert.False(camera.SessionOpen);

        var lacking = Plug(brand, required);
        Assert.Null(Connect(brand));
        Assert.False(lacking.SessionOpen);   // refusé, l'appareil est refermé
    }

    [Fact]
    public void NikonProbeSucceedsAgainstTheCameraAndLogsItsSteps_AndReturns2WithNoCamera()
    {
        Plug(CameraBrand.Nikon);
        Assert.Equal(0, NikonProbe.RunProbe());
        // Single works because each test's DataFolder starts with an empty logs folder.
        var log = File.ReadAllText(Directory.GetFiles(Paths.LogsDir, "*.log").Single());
        Assert.Contains("SONDE 4. Nikon Corporation D750", log);
        Assert.Contains("SONDE 6. réponse OK, 80 %", log);
        Assert.Contains("SONDE 10. fermeture… OK", log);

        // A WPD with no camera makes the probe return 2 instead of 0.
        MtpDevice.CreateObject = new StandInWpd(null).Create;
        Assert.Equal(2, NikonProbe.RunProbe());
    }

    [Fact]
    public void CameraDiagnosticWritesItsReport()
    {
        Plug(CameraBrand.Nikon);
        using var service = new CameraService("demo");
        var (text, file) = CameraDiagnostic.Run(service);
        Assert.NotNull(file);
        Assert.Equal(text, File.ReadAllText(file));
        Assert.Contains("Mode choisi : demo", text);
        // In "demo" mode the report still contains its Nikon USB section.
        Assert.Contains("5) Périphériques USB Nikon", text);
    }
}
