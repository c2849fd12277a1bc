using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
    // Runs the built program as a user does, in a fresh folder, and returns its exit code and output.
    static (int, string) Run(params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("sample_cs").FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Sample_CS.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void WithoutFormatFilePrintsUsage()
    {
        var (code, output) = Run();
        Assert.Equal(0, code);
        Assert.Equal(new[] {
            "使用方法：XXX.exe 001.fmt [002.fmt ...]",
            "機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って",
            "          フィールド認識を行い，結果をコンソールに出力する",
            "          画像ファイル名はimage.txtに格納しておく必要がある" },
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }
}
