/*
 * Drives a desktop window that turns a video into an SRT subtitle file. On load it checks for a
 * Vulkan loader to label GPU or CPU mode, then finds or downloads ffmpeg; the run button is
 * enabled only once ffmpeg is available. A run uses ffmpeg to extract 16 kHz mono audio into a
 * temporary folder, downloads the selected Whisper model into a local cache if it is missing,
 * transcribes the audio and writes numbered cues to the output folder. Heavy work runs on
 * thread-pool tasks, so the Report, Log and status helpers marshal every UI update through
 * Dispatcher.Invoke.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace AutoSub;

/// <summary>AutoSub 메인 창 - GPU 감지 / FFmpeg 다운로드 / Whisper 변환 / SRT 저장</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The tools and models folders are resolved against the executable's folder, so downloads
    /// persist beside the app rather than in a per-user location.
    /// </summary>
    static readonly string AppDir = AppContext.BaseDirectory;                 // 배치 폴더에 exe 만으로 동작
    static readonly string ToolsDir = Path.Combine(AppDir, "tools");          // FFmpeg 자동 설치 위치
    static readonly string ModelDir = Path.Combine(AppDir, "models");         // 모델 캐시
    const string FfmpegZipUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
    const string ModelUrlFmt = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-{0}.bin";
    /// <summary>
    /// A single shared client is used, with a one-hour timeout so that large model downloads are
    /// not cut off by the default limit.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };
    static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(30, 158, 90));
    static readonly Brush ErrBrush = new SolidColorBrush(Color.FromRgb(217, 54, 62));

    /// <summary>
    /// _video stays null until a file is picked or dropped, and Run_Click refuses to start without
    /// it. _ffmpeg is set only during Window_Loaded.
    /// </summary>
    string? _video, _ffmpeg;
    /// <summary>
    /// Starts as the desktop. SetVideo replaces it with the video's folder, and the folder picker
    /// can override it after that.
    /// </summary>
    string _outDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public MainWindow()
    {
        InitializeComponent();
        OutText.Text = _outDir;
    }

    // ---------- 시작: 장치 감지 → FFmpeg 준비 ----------

    private async void Window_Loaded(object s, RoutedEventArgs e)
    {
        // GPU(Vulkan) 감지 - 실제 준비되는 GPU 종류를 화면에 명시
        var (gpu, gpuMsg) = await Task.Run(DetectDevice);
        SetGpuStatus(gpuMsg, gpu);

        // A locally found ffmpeg skips the download. Install failures return early, which leaves
        // RunBtn disabled for the rest of the session.
        _ffmpeg = FindFfmpeg();
        if (_ffmpeg is null)
        {
            try { _ffmpeg = await Task.Run(InstallFfmpegAsync); }
            catch (Exception ex)
            {
                SetFfmpegStatus("FFmpeg 자동 설치 실패: " + ex.Message, false);
                Log("FFmpeg 설치 실패 → 수동 설치: winget install FFmpeg");
                return;
            }
        }
        SetFfmpegStatus("FFmpeg 준비됨: " + _ffmpeg, true);
        RunBtn.IsEnabled = true;
    }

    /// <summary>
    /// Loading vulkan-1.dll only shows that a Vulkan loader exists. The runtime Whisper actually
    /// loads is checked again in RunAsync.
    /// </summary>
    static (bool gpu, string msg) DetectDevice()
    {
        // 시스템 vulkan-1.dll 로드 가능 여부 = Vulkan 드라이버 존재(NVIDIA/AMD/Intel 공통)
        if (NativeLibrary.TryLoad("vulkan-1.dll", out var h))
        {
            // The handle is freed right away because the probe only needs to know that loading
            // succeeds.
            NativeLibrary.Free(h);
            return (true, "GPU 모드 (Vulkan) - " + QueryGpuName());
        }
        return (false, "CPU 모드 - Vulkan 을 지원하는 GPU/드라이버를 찾지 못했습니다 (느릴 수 있음)");
    }

    /// <summary>
    /// Reads the first CSV line of the GPU query (name and total memory). If the tool is absent,
    /// fails to start, or prints nothing, it falls back to the plain label "GPU".
    /// </summary>
    static string QueryGpuName()
    {
        // nvidia-smi 가 있으면 실제 GPU 이름 표기(없으면 범용 명칭)
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("nvidia-smi",
                "--query-gpu=name,memory.total --format=csv,noheader")
            {
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var name = p.StandardOutput.ReadLine()?.Trim();
            p.WaitForExit(3000);
            return string.IsNullOrEmpty(name) ? "GPU" : name;
        }
        catch { return "GPU"; }
    }

    /// <summary>
    /// Search order is the tools folder, then each PATH entry with surrounding quotes stripped,
    /// then two fixed install folders. The first ffmpeg.exe that exists wins.
    /// </summary>
    static string? FindFfmpeg()
    {
        // 우선순위: 실행폴더/tools → PATH → 흔한 경로
        var cands = new[] { ToolsDir }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            .Concat(new[] { @"C:\ffmpeg\bin", @"C:\Program Files\ffmpeg\bin" })
            .Select(d => Path.Combine(d.Trim('"'), "ffmpeg.exe"));
        return cands.FirstOrDefault(File.Exists);
    }

    async Task<string> InstallFfmpegAsync()
    {
        Directory.CreateDirectory(ToolsDir);
        // The archive is written under a .part name and deleted after extraction, so an
        // interrupted download is never mistaken for an installed tool.
        var zip = Path.Combine(ToolsDir, "ffmpeg.zip.part");
        Log("FFmpeg 자동 설치 시작 (최초 1회, 약 80MB)");
        // Download progress maps onto 0–90 of the bar. Report(0) afterward resets it for the first
        // run.
        await DownloadAsync(FfmpegZipUrl, zip, "FFmpeg 다운로드", 0, 90);
        var dest = Path.Combine(ToolsDir, "ffmpeg.exe");
        // Only the first entry whose path ends in bin/ffmpeg.exe is extracted, overwriting any
        // previous copy. If no entry matches, First throws and Window_Loaded reports the failure.
        using (var arc = ZipFile.OpenRead(zip))
            arc.Entries.First(x => x.FullName.EndsWith("bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
               .ExtractToFile(dest, true);
        File.Delete(zip);
        Report(0, "대기 중...");
        Log("FFmpeg 설치 완료");
        return dest;
    }

    /// <summary>
    /// Streams the body in 64 KB chunks and maps percent complete into the [from, to] slice of the
    /// progress bar. For example, 50% with from=10 and to=40 reports 25.
    /// </summary>
    async Task DownloadAsync(string url, string dest, string label, double from, double to)
    {
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();
        // With no Content-Length, total stays 0 and pct stays 0, so only one progress update is
        // shown for the whole download.
        long total = res.Content.Headers.ContentLength ?? 0, got = 0;
        await using var src = await res.Content.ReadAsStreamAsync();
        await using var dst = File.Create(dest);
        var buf = new byte[64 * 1024];
        int n, lastPct = -1;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            got += n;
            int pct = total > 0 ? (int)(got * 100 / total) : 0;
            // Reporting only when the integer percent changes keeps Dispatcher.Invoke calls to
            // about 101 per download instead of one per chunk.
            if (pct != lastPct)
            {
                lastPct = pct;
                // Shifting right by 20 converts bytes to whole MB, for example 83,886,080 >> 20 =
                // 80.
                Report(from + (to - from) * pct / 100.0, $"{label} {pct}%  ({got >> 20}/{total >> 20} MB)");
            }
        }
    }

    void SetFfmpegStatus(string msg, bool ok) => Dispatcher.Invoke(() =>
    {
        FfmpegText.Text = msg;
        FfIcon.Text = ok ? "\uE73E" : "\uE783";   // Segoe MDL2 체크/오류
        FfIcon.Foreground = ok ? OkBrush : ErrBrush;
    });

    void SetGpuStatus(string msg, bool gpu) => Dispatcher.Invoke(() =>
    {
        GpuText.Text = msg;
        // In CPU mode the icon uses the window's AccentBrush resource rather than the error brush.
        GpuIcon.Foreground = gpu ? OkBrush : (Brush)FindResource("AccentBrush");
    });

    // ---------- UI 이벤트 ----------

    private void PickFile_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "영상 파일 선택",
            Filter = "영상|*.mp4;*.mov;*.avi;*.mkv;*.webm;*.m4v;*.ts;*.flv|모든 파일|*.*"
        };
        if (dlg.ShowDialog() == true) SetVideo(dlg.FileName);
    }

    private void DropZone_Drop(object s, DragEventArgs e)
    {
        // Only the first dropped path is used. Its type is not checked here.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            SetVideo(files[0]);
    }

    void SetVideo(string path)
    {
        _video = path;
        FileText.Text = Path.GetFileName(path);
        // Each newly chosen video moves the output folder to the video's own folder, discarding an
        // earlier folder pick.
        _outDir = Path.GetDirectoryName(path)!;     // 저장 폴더 = 영상 폴더
        OutText.Text = _outDir;
    }

    private void PickFolder_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "저장 폴더 선택" };
        if (dlg.ShowDialog() == true) { _outDir = dlg.FolderName; OutText.Text = _outDir; }
    }

    private void OpenFolder_Click(object s, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start("explorer.exe", new[] { _outDir });
    }

    // ---------- 변환 실행 ----------

    private async void Run_Click(object s, RoutedEventArgs e)
    {
        if (_video is null) { System.Windows.MessageBox.Show("먼저 영상 파일을 선택하세요."); return; }
        // OpenBtn stays disabled until a run succeeds. RunBtn is re-enabled in finally whether the
        // run succeeds or fails.
        RunBtn.IsEnabled = false; OpenBtn.IsEnabled = false;
        LogBox.Clear();
        // Falls back to "small" when the combo box text is empty. Otherwise the selected item's
        // content is used as the model name.
        var model = ModelBox.Text.Length == 0
            ? "small" : ((System.Windows.Controls.ComboBoxItem)ModelBox.SelectedItem).Content!.ToString()!;
        // The language code comes from the item's Tag, where "auto" selects language detection in
        // RunAsync.
        var lang = ((System.Windows.Controls.ComboBoxItem)LangBox.SelectedItem).Tag!.ToString()!;
        try
        {
            var srt = await Task.Run(() => RunAsync(_video, _outDir, lang, model));
            Report(100, "완료");
            OpenBtn.IsEnabled = true;
            System.Windows.MessageBox.Show("완료!\n" + srt, "AutoSub", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("오류: " + ex.Message);
            System.Windows.MessageBox.Show("실패: " + ex.Message, "AutoSub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { RunBtn.IsEnabled = true; }
    }

    async Task<string> RunAsync(string video, string outDir, string lang, string model)
    {
        // A fresh GUID-named temporary folder keeps concurrent or repeated runs from sharing
        // audio.wav.
        var work = Path.Combine(Path.GetTempPath(), "autosub_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            Report(5, "오디오 추출 중...");
            var wav = Path.Combine(work, "audio.wav");
            // aresample=async=1:first_pts=0 : 영상 소스(AI영상 원본)의 타임스탬프 문제 보정 → SRT 가 영상보다 앞서는(큐가 영상 진행보다 빠른) 현상 방지
            var psi = new System.Diagnostics.ProcessStartInfo(_ffmpeg!)
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // ArgumentList quotes each argument separately, so paths containing spaces pass
            // through intact. The output is 16 kHz mono WAV with -y overwriting.
            foreach (var a in new[] { "-y", "-i", video, "-af",
                "aresample=async=1:first_pts=0", "-ar", "16000", "-ac", "1", wav })
                psi.ArgumentList.Add(a);
            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Stderr is read to the end before waiting for exit, so its full text is available for
            // the error message.
            var stderr = await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            // Only the last 300 characters of stderr are included, or all of it if shorter.
            if (proc.ExitCode != 0)
                throw new Exception("FFmpeg 실패: " + stderr[^Math.Min(300, stderr.Length)..]);

            // 모델 확보 (최초 1회 자동 다운로드, 이후 캐시 재사용)
            Directory.CreateDirectory(ModelDir);
            var bin = Path.Combine(ModelDir, $"ggml-{model}.bin");
            if (!File.Exists(bin))
            {
                Log($"모델 자동 다운로드: {model} (최초 1회)");
                // The model downloads to a .part file and is moved into place only after
                // completion, so the existence check never accepts a partial file.
                var part = bin + ".part";
                await DownloadAsync(string.Format(ModelUrlFmt, model), part, "모델 다운로드", 10, 40);
                File.Move(part, bin, true);
            }

            Report(42, "모델 로딩 중...");
            using var factory = WhisperFactory.FromPath(bin);   // factory 1회 생성

            // 어떤 런타임이 실제로 로드됐는지 검사(GPU/CPU 명확화)
            var rt = RuntimeOptions.LoadedLibrary?.ToString() ?? "unknown";
            // This label comes from the runtime that was actually loaded and can overturn the
            // earlier GPU or CPU label from DetectDevice.
            bool realGpu = rt.Contains("Vulkan", StringComparison.OrdinalIgnoreCase);
            Log($"실제 사용 런타임: {rt}");
            SetGpuStatus(realGpu ? $"GPU 모드 확정 - 런타임: {rt}" : $"CPU 모드 확정 - 런타임: {rt}", realGpu);

            var builder = factory.CreateBuilder()
                .WithNoContext()   // 문맥 이월 차단(가사·팝업·JSON 반복 유발 완화)
                .WithProgressHandler((int pct) => Report(45 + pct * 0.47, $"음성 인식 중... {pct}%"));
            builder = lang == "auto" ? builder.WithLanguageDetection() : builder.WithLanguage(lang);
            using var processor = builder.Build();

            Report(45, "음성 인식 중...");
            var sb = new StringBuilder();
            // Cue numbers start at 1. After the loop, idx - 1 is the number of segments written.
            int idx = 1;
            await using (var fs = File.OpenRead(wav))
            await foreach (var seg in processor.ProcessAsync(fs))
            {
                sb.Append(idx++).Append('\n')
                  .Append($"{Ts(seg.Start)} --> {Ts(seg.End)}\n")
                  .Append(seg.Text.Trim()).Append("\n\n");
            }

            Report(94, "SRT 저장 중...");
            var name = Path.GetFileNameWithoutExtension(video) + ".srt";
            var srt = Path.Combine(outDir, name);   // 영상명 + .srt = 플레이어 자동 동일명 매칭
            // The file is written as UTF-8 with a BOM, and an existing SRT with the same name is
            // overwritten.
            await File.WriteAllTextAsync(srt, sb.ToString(), new UTF8Encoding(true));
            Log($"인식 완료 / 세그먼트 {idx - 1}개 → {srt}");
            return srt;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the run's result or its original
            // exception.
            try { Directory.Delete(work, true); } catch { }   // 임시 오디오 정리
        }
    }

    /// <summary>
    /// Uses TotalHours so that hours do not wrap past 24. For example, 1 h 2 m 3.045 s formats as
    /// 01:02:03,045.
    /// </summary>
    static string Ts(TimeSpan t) =>
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";

    /// <summary>
    /// Dispatcher.Invoke blocks the calling worker until the UI thread applies the update, so
    /// updates appear in call order.
    /// </summary>
    void Report(double pct, string msg) => Dispatcher.Invoke(() =>
    {
        Bar.Value = pct;
        PctText.Text = $"{(int)pct}%";
        StatusText.Text = msg;
    });

    void Log(string m) => Dispatcher.Invoke(() =>
    {
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {m}\n");
        LogBox.ScrollToEnd();
    });
}
