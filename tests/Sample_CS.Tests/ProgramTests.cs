/*
 * End-to-end tests that launch the built program through dotnet in a new temporary folder holding
 * the copied data files and, optionally, an image.txt, then check its exit code and console text.
 * Each test calls Run with image names and format-file arguments, and each call gets its own
 * folder. The cases cover usage text, per-page field results across two formats, a page matching
 * no loaded format, a missing format file and a missing image list.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
    // Runs the built program as a user does, in a fresh folder that holds the test data and,
    // unless images is null, an image.txt listing them; returns its exit code and output.
    static (int, string) Run(string[] images, params string[] args)
    {
        // A uniquely named folder per call keeps one run's image.txt away from another's.
        var dir = Directory.CreateTempSubdirectory("sample_cs").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        if (images != null)
            File.WriteAllLines(Path.Combine(dir, "image.txt"), images);
        // The working directory is the test folder, so the program finds image.txt and the format
        // files by bare name.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Sample_CS.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full output pipe from stalling the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void WithoutFormatFilePrintsUsage()
    {
        var (code, output) = Run(null);
        Assert.Equal(0, code);
        Assert.Equal(new[] {
            "使用方法：XXX.exe 001.fmt [002.fmt ...]",
            "機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って",
            "          フィールド認識を行い，結果をコンソールに出力する",
            "          画像ファイル名はimage.txtに格納しておく必要がある" },
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void RecognisesFieldsOfEveryPage()
    {
        var (code, output) = Run(new[] { "filledA.tif", "filledB.jpg" }, "A.fmt", "B.fmt");
        Assert.Equal(0, code);
        // filledA.tif has two pages and filledB.jpg one, so three separators give four pieces: the
        // preamble plus one per page, each ending in the next header or 終了.
        var pages = output.Split("-----\n");
        Assert.Equal(4, pages.Length);
        Assert.Contains("フォーマットファイル数：2", pages[0]);
        Assert.EndsWith("-----filledA.tifの1ページ", pages[0].TrimEnd());
        Assert.Matches("^1番目のフォーマットがマッチ\nfield\\(0\\):JOHN SMITH\nfield\\(1\\):LONDON\n\\s*-----filledA.tifの2ページ$", pages[1]);
        Assert.Matches("^自動回転を行いました\\(180\\)\n1番目のフォーマットがマッチ\nfield\\(0\\):MARY JONES\nfield\\(1\\):PARIS\n\\s*-----filledB.jpgの1ページ$", pages[2]);
        // The tilt angle is not fixed, so any signed decimal is accepted.
        Assert.Matches("^-?\\d+(\\.\\d+)?度の傾き補正を行いました\n2番目のフォーマットがマッチ\nfield\\(0\\):APPLES\nfield\\(1\\):250\nfield\\(2\\):HIGH STREET\n\\s*終了\n$", pages[3]);
    }

    [Fact]
    public void PageLikeNoFormatHasNoFields()
    {
        var (_, output) = Run(new[] { "filledB.jpg" }, "A.fmt");
        // With only A.fmt loaded, the B page reports format 0 and prints no field lines.
        Assert.Contains("0番目のフォーマットがマッチ", output);
        Assert.DoesNotContain("field(", output);
    }

    [Fact]
    public void MissingFormatFileStopsTheProgram()
    {
        var (_, output) = Run(new[] { "filledA.tif" }, "A.fmt", "missing.fmt");
        Assert.Contains("IDRCAddFormatFile エラー(missing.fmt)", output);
        // The format count line is absent, so the run stops before recognition begins.
        Assert.DoesNotContain("フォーマットファイル数", output);
    }

    [Fact]
    public void MissingImageListIsReported()
    {
        var (_, output) = Run(null, "A.fmt");
        Assert.Contains("The file could not be read:", output);
    }
}
