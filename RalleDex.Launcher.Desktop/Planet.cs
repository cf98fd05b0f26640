/*
 * Shows a rotating planet. HLSL read from the application's resources is compiled at runtime to
 * ps_3_0 bytecode and fed to a ShaderEffect with two textures built here. Endless animation clocks
 * drive the effect's Angle and Wind. A fixed picture shows until the effect loads, and stays when
 * the card lacks pixel shader 3.0, compilation fails or the card rejects the shader. StartShader
 * runs on Loaded, and Update then pauses or resumes the clocks as visibility, window state, system
 * animation setting and Paused change.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace RalleDex.Launcher.Desktop;

/// <summary>
/// Wraps D3DCompile: it returns the bytecode or throws InvalidOperationException carrying the
/// HRESULT and the compiler's error text.
/// </summary>
internal static class ShaderCompiler
{
    /// <summary>
    /// Minimal COM view of the result blob, declaring only the two methods read here in the order
    /// the interface defines them.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102")]
    interface ID3DBlob
    {
        [PreserveSig] IntPtr GetBufferPointer();
        [PreserveSig] IntPtr GetBufferSize();
    }

    // Lo shader viene compilato a runtime con d3dcompiler_47.dll.
    [DllImport("d3dcompiler_47.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
    static extern int D3DCompile(string source, nint size, string? name, nint defines, nint include,
        string entry, string target, uint flags1, uint flags2, out ID3DBlob code, out ID3DBlob? errors);

    // Optimization level 3, nessuno skip di validazione.
    public static byte[] Compile(string source)
    {
        // Entry point "main", target ps_3_0; a negative HRESULT means failure.
        int hr = D3DCompile(source, source.Length, null, 0, 0, "main", "ps_3_0", 1u << 15, 0,
            out var code, out var errors);
        if (hr < 0 || code == null)
        {
            string msg = errors == null
                ? "" : Marshal.PtrToStringAnsi(errors.GetBufferPointer()) ?? "";
            throw new InvalidOperationException($"Shader non compilato (0x{hr:X8}): {msg}");
        }
        // The size comes back as an IntPtr and is narrowed to int; the bytes are copied into a
        // managed array the caller owns.
        var bytes = new byte[(int)code.GetBufferSize()];
        Marshal.Copy(code.GetBufferPointer(), bytes, 0, bytes.Length);
        return bytes;
    }
}

/// <summary>
/// A Border whose only child is a 590-square grid holding the still image; the shader is applied as
/// the Border's own Effect.
/// </summary>
public sealed class Planet : Border
{
    /// <summary>
    /// Sampler 0 takes Earth and sampler 1 takes Weather; Angle and Wind feed shader constant
    /// registers 0 and 1.
    /// </summary>
    sealed class PlanetEffect : ShaderEffect
    {
        public static readonly DependencyProperty EarthProperty =
            RegisterPixelShaderSamplerProperty("Earth", typeof(PlanetEffect), 0, SamplingMode.Bilinear);
        public static readonly DependencyProperty WeatherProperty =
            RegisterPixelShaderSamplerProperty("Weather", typeof(PlanetEffect), 1, SamplingMode.Bilinear);
        // Registri reali, non float4: con Register la WPF smista su c0/c1.
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("Angle", typeof(double), typeof(PlanetEffect),
                new UIPropertyMetadata(0.53, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty WindProperty =
            DependencyProperty.Register("Wind", typeof(double), typeof(PlanetEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

        /// <summary>
        /// Pushes every input's current value, defaults included, so the shader has all four before
        /// any property changes.
        /// </summary>
        public PlanetEffect(PixelShader shader)
        {
            PixelShader = shader;
            UpdateShaderValue(EarthProperty);
            UpdateShaderValue(WeatherProperty);
            UpdateShaderValue(AngleProperty);
            UpdateShaderValue(WindProperty);
        }

        public Brush Earth { get => (Brush)GetValue(EarthProperty); set => SetValue(EarthProperty, value); }
        public Brush Weather { get => (Brush)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }
        public double Angle { get => (double)GetValue(AngleProperty); set => SetValue(AngleProperty, value); }
        public double Wind { get => (double)GetValue(WindProperty); set => SetValue(WindProperty, value); }
    }

    const double Turn = 75.0;
    readonly Image _still;
    PlanetEffect? _effect;
    AnimationClock? _spin, _wind;
    /// <summary>
    /// _rejected stays set once the card refuses the shader, so a TierChanged event cannot bring
    /// the effect back.
    /// </summary>
    bool _paused, _rejected;

    public Planet()
    {
        _still = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/pianeta.png")),
            Margin = new Thickness(35)
        };
        Background = Brushes.Transparent;
        var grid = new Grid { Width = 590, Height = 590 };
        grid.Children.Add(_still);
        Child = grid;

        // The window is looked up on Loaded so that minimising it pauses the clocks through
        // Update.
        // The static events are joined on Loaded and left on Unloaded, so a closed window's
        // planet is not kept alive by them.
        Loaded += (_, _) =>
        {
            RenderCapability.TierChanged += OnTierChanged;
            StartShader();
            if (_effect != null) PixelShader.InvalidPixelShaderEncountered += OnShaderRejected;
            if (Window.GetWindow(this) is { } w)
                w.StateChanged += (_, _) => Update();
        };
        Unloaded += (_, _) =>
        {
            RenderCapability.TierChanged -= OnTierChanged;
            PixelShader.InvalidPixelShaderEncountered -= OnShaderRejected;
        };
        IsVisibleChanged += (_, _) => Update();
    }

    // On a tier change the shader shows again only if it was built, was not rejected and ps
    // 3.0 is still supported; otherwise the still image returns.
    void OnTierChanged(object? sender, EventArgs e) => ShowShader(_effect != null && !_rejected && ShaderSupported());

    // Ferma la rotazione senza togliere lo shader.
    public bool Paused
    {
        get => _paused;
        set { _paused = value; Update(); }
    }

    static bool ShaderSupported() => RenderCapability.IsPixelShaderVersionSupported(3, 0);

    void StartShader()
    {
        // Returns on a repeated Loaded once the effect exists, and on cards without ps 3.0,
        // leaving the still image.
        if (_effect != null || !ShaderSupported())
            return;
        try
        {
            var shader = new PixelShader();
            shader.SetStreamSource(new MemoryStream(ShaderCompiler.Compile(ReadResource("Assets/Shaders/pianeta.hlsl"))));
            var (earth, weather) = Textures();
            _effect = new PlanetEffect(shader)
            {
                Earth = new ImageBrush(earth) { Stretch = Stretch.Fill },
                Weather = new ImageBrush(weather) { Stretch = Stretch.Fill }
            };
        }
        catch (Exception e) when (e is IOException or COMException or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            // Only these exception types are caught; they leave _effect null, so Update never
            // starts the clocks.
            Trace.TraceWarning("Pianeta: resta l'immagine fissa ({0})", e.Message);
            return;
        }
        ShowShader(true);
        Update();
    }

    // Se la scheda video rifiuta lo shader, resta l'immagine fissa.
    void OnShaderRejected(object? sender, EventArgs e)
    {
        // Static event, subscribed only after a successful build; a rejection removes the
        // effect and restores the image.
        Trace.TraceWarning("Pianeta: shader rifiutato dalla scheda video, resta l'immagine fissa");
        _rejected = true;
        ShowShader(false);
    }

    // Mostra lo shader al posto dell'immagine fissa, con una dissolvenza in entrata.
    void ShowShader(bool on)
    {
        Effect = on ? _effect : null;
        _still.Visibility = on ? Visibility.Hidden : Visibility.Visible;
        // Fades the whole control's Opacity from 0 to 1 over 0.6 s, on first show and on every
        // tier-change reshow.
        if (on)
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6)));
    }

    void Update()
    {
        // All five conditions must hold for the clocks to run; ClientAreaAnimation follows the
        // system animation setting.
        bool on = _effect != null && !_paused && IsVisible
            && SystemParameters.ClientAreaAnimation
            && Window.GetWindow(this)?.WindowState != WindowState.Minimized;
        // Clocks are created only on the first true pass; later passes pause or resume those same
        // clocks, so the angle continues where it stopped.
        if (on && _spin == null)
        {
            _spin = Spin(PlanetEffect.AngleProperty, 0.53, Turn);
            _wind = Spin(PlanetEffect.WindProperty, 0.0, 1153.8461538461538);
        }
        else if (on) { _spin!.Controller!.Resume(); _wind!.Controller!.Resume(); }
        else { _spin?.Controller!.Pause(); _wind?.Controller!.Pause(); }
    }

    /// <summary>
    /// Animates a property from `from` to `from + 1` and repeats forever, so Angle goes from 0.53
    /// to 1.53 every 75 s. Frame rate is capped at 30.
    /// </summary>
    AnimationClock Spin(DependencyProperty property, double from, double seconds)
    {
        var a = new DoubleAnimation(from, from + 1, TimeSpan.FromSeconds(seconds))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        a.SetValue(Timeline.DesiredFrameRateProperty, 30);
        var clock = a.CreateClock();
        // Applies the clock to the effect, so _effect must be set before Spin is called.
        _effect!.ApplyAnimationClock(property, clock);
        return clock;
    }

    static string ReadResource(string path)
    {
        using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/" + path)).Stream;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // Il canale verde porta il rosso della terra sfocato 5x5 (avvolto in
    // orizzontale), il rosso quello delle nuvole.
    static (BitmapSource earth, BitmapSource weather) Textures()
    {
        // Earth is returned unchanged. The second texture is built in Bgra32, where offset +2 is
        // red, +1 green and +3 alpha. The cloud bytes use the earth's width and height, so both
        // images are read with the same layout.
        var earth = Load("pianeta-terra.jpg", out var earthPixels);
        Load("pianeta-nuvole.jpg", out var cloudPixels);
        int width = earth.PixelWidth, height = earth.PixelHeight;

        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                // A 5x5 box: rows clamp at the top and bottom, columns wrap, so x=0 with dx=-2
                // reads column width-2.
                for (int dy = -2; dy <= 2; dy++)
                {
                    int ry = Math.Clamp(y + dy, 0, height - 1);
                    for (int dx = -2; dx <= 2; dx++)
                        sum += earthPixels[(ry * width + (x + dx + width) % width) * 4 + 2];
                }
                int q = (y * width + x) * 4;
                // Adding 12 before dividing by 25 rounds to nearest: a sum of 3013 gives 3025/25 =
                // 121.
                bgra[q + 1] = (byte)((sum + 12) / 25);
                bgra[q + 2] = cloudPixels[q + 2];
                bgra[q + 3] = 255;
            }
        var blended = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32,
            null, bgra, width * 4);
        blended.Freeze();
        return (earth, blended);
    }

    static BitmapSource Load(string name, out byte[] bgra)
    {
        var loaded = new BitmapImage();
        loaded.BeginInit();
        loaded.UriSource = new Uri("pack://application:,,,/Assets/Images/" + name);
        loaded.CacheOption = BitmapCacheOption.OnLoad;
        loaded.EndInit();
        // Converting to Bgra32 fixes the byte order that Textures' offsets rely on, whatever
        // format the file has.
        var converted = new FormatConvertedBitmap(loaded, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        bgra = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(bgra, converted.PixelWidth * 4, 0);
        return converted;
    }

}
