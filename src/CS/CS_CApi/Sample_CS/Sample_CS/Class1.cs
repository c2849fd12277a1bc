/*
 * Runs a console batch that registers the form-definition files named on the command line, then
 * recognises fields on every page of every image listed in image.txt and prints each field's text.
 * Main calls the native functions in a fixed order. It initialises once and registers all format
 * files. For each page it sets the image, corrects skew, matches a format with rotation and reads
 * the fields by index. It terminates after the last line of image.txt. Setup failures go through
 * ErrorMsg, which ends the process, and every file name passed to the native side goes through
 * GetSJISCodeBytes.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;



static class Module1
{
    /// <summary>
    /// Sequential layout of four 16-bit values gives an 8-byte struct passed by reference to the
    /// rectangle queries, so field order and widths must stay as they are to match what the native
    /// side writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct IDR_RECT
    {
        public Int16 x0;
        public Int16 y0;
        public Int16 width;
        public Int16 height;
    }

    /// <summary>
    /// All imports share these settings: ExactSpelling makes the runtime bind this exact
    /// entry-point name without trying an A or W suffix, and SetLastError lets a caller read the
    /// native error code with Marshal.GetLastWin32Error right after the call. File names cross as
    /// raw byte arrays, so the caller must supply the terminating zero, as GetSJISCodeBytes does.
    /// </summary>
    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCInitExtractFields(int intSize);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCSetExtractImage(
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName
        , int page);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCSetExtractDib(ref System.Object pDIB, int xres, int yres);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCLoadExtractFields(
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName
    );

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCAddFormatFile(
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName
    );

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCAddFormatFileEx(
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName
        , int pNum
    );

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetFormatFilesNumber();

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCSetMatchFormat();

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCSetMatchFormatWithRotateImage(ref Int32 lastDirect);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetExtractFieldsNumber();

    /// <summary>
    /// The StringBuilder is marshalled as an ANSI character buffer, and size tells the native side
    /// how much it may write, so size should not exceed the builder's capacity; Main passes 1024
    /// for a 1024-capacity builder.
    /// </summary>
    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetOneExtractFieldText(int num
    , StringBuilder buf
    , int size);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCTerminateExtractFields();


    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCSetRecogDib(ref System.Object pDIB, int xres, int yres);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCDeleteFormatFile(int n);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    void IDRCChangeCheckThresh(int thresh);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    void IDRCBcSetChkMark(int flag);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCSetFormatMatchThresh(int thresh);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCCharUserCHANGE([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCAutoSkewExtractImage(ref double lastAngle);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetFieldImage(
        int num
        , [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName
        , int fileType
        , int flag);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCIsWritten(int num, int threshDot, ref Int32 flag);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetExtractDib();

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetExtractImage(
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] Byte[] FileName
        , int nType
        , int nPage);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetMatchPercent();

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetFormatFileName(int num);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetLastFormAngle();

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetLastFormRotateDirect();

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetFieldImageRect(int num, int frameFlag, ref IDR_RECT rect);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCCheckData(int num, ref int pbRet);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetNumOfSubFields(int num, ref int pnNum);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetOneExtractFieldCharInfo(int num, int n, ref int flag);

    [DllImport("idrcform64.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern
    int IDRCGetOneExtractFieldCharRect(int num, int n, ref IDR_RECT rect);

    /// <summary>
    /// Any nonzero return prints the code with the message and exits with status 0, the same status
    /// as the usage exit in Main; a zero return does nothing.
    /// </summary>
    public static void ErrorMsg(int ret , string msg)
    {
        if (ret != 0)
        {
            Console.WriteLine(ret+":"+msg);
            Environment.Exit(0);
        }
    }

    public static void Main(string[] cmdArgs)
    {

        // One buffer is reused for every field, and its capacity of 1024 matches the size passed
        // to IDRCGetOneExtractFieldText.
        StringBuilder buf  = new StringBuilder(1024);
        int             ret     = 0;
        string          fname   = null;
        int             i   = 0;
        int             j   = 0;
        int             n   = 0;
        double          last_angle   = 0.0;
        int             lastDirect   = 0;
        StreamReader    fp  = null;

        // Without at least one format file the usage text is printed and the program exits before
        // any native call.
        if (cmdArgs.GetLength(0) < 1)
        {
            Console.WriteLine("使用方法：XXX.exe 001.fmt [002.fmt ...]");
            Console.WriteLine("機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って");
            Console.WriteLine("          フィールド認識を行い，結果をコンソールに出力する");
            Console.WriteLine("          画像ファイル名はimage.txtに格納しておく必要がある");
            Environment.Exit(0);
        }
        
        // Initialisation comes before every other native call here, and a nonzero result ends the
        // program through ErrorMsg.
        ret = IDRCInitExtractFields(3);
        ErrorMsg(ret, "初期化エラー2");
        for (i = 0; i < cmdArgs.Length; ++i)
        {
            Console.WriteLine(cmdArgs[i]);
            ret = IDRCAddFormatFile(GetSJISCodeBytes(cmdArgs[i]));
            ErrorMsg(ret, "IDRCAddFormatFile エラー(" + cmdArgs[i] + ")");
        }
        Console.WriteLine("フォーマットファイル数：" + IDRCGetFormatFilesNumber());

    // 入力画像ファイル終了まで
        try
        {
            // image.txt is opened relative to the working directory and read as one image path per
            // line; if it cannot be opened, the exception lands in the catch below.
            fp = new StreamReader("image.txt");
            while(true)
            {
                if ((fname = fp.ReadLine()) == null)
                    break;

                // 処理画像設定
                j = 1;
                // Pages are tried from 1 upward until IDRCSetExtractImage returns nonzero, the
                // only exit from this loop; a one-page file therefore makes two calls, succeeding
                // for page 1 and stopping at page 2.
                while (true)
                {
                    ret = IDRCSetExtractImage(GetSJISCodeBytes(fname), j);

                    if (ret != 0) break;

                    Console.WriteLine("\r\n\r\n-----" + fname + "の" + j + "ページ-----");

                    // Skew correction runs before format matching. Its return code is overwritten
                    // by the next call, and only the angle written back through ref is reported.
                    ret = IDRCAutoSkewExtractImage(ref last_angle);
                    if (last_angle != 0.0)
                        Console.WriteLine(last_angle + "度の傾き補正を行いました");

                    ret = IDRCSetMatchFormatWithRotateImage(ref lastDirect);
                    if (lastDirect != 0)
                        Console.WriteLine("自動回転を行いました(" + lastDirect + ")");

                    // The matching call's return value is printed plus one, so a result of 0 is
                    // shown as format 1.
                    Console.WriteLine((ret + 1) + "番目のフォーマットがマッチ");

                    n = IDRCGetExtractFieldsNumber();

                    // Fields are read by index from 0 to n-1, so when n is 0 nothing is printed; i
                    // is reused from the argument loop, which has already finished.
                    for (i = 0; i <= n - 1; ++i)
                    {
                        // A nonzero result is printed for that field instead of going through
                        // ErrorMsg, so one failing field does not stop the remaining fields or
                        // pages.
                        ret = IDRCGetOneExtractFieldText(i, buf, 1024);
                        if (ret == 0)
                            Console.WriteLine("field(" + i + "):" + buf);
                        else
                            Console.WriteLine("field(" + i + ")：エラー(" + ret + ")");
                    }
                    j = j + 1;
                }
            }
            // Reached only after image.txt is exhausted without an exception, so the native
            // session stays open across all images and pages.
            ret = IDRCTerminateExtractFields();
            Console.WriteLine("\r\n\r\n終了");

        }
        catch (Exception ex)
        {
            Console.WriteLine("The file could not be read:");
            Console.WriteLine(ex.Message);
        }
        finally
        {
            // fp stays null if the StreamReader constructor threw, so the check avoids closing a
            // reader that was never created.
            if (fp != null)
                fp.Close();
        }
    }

    /// <summary>
    /// Converts the string with Encoding.Default and appends two zero bytes so the native side
    /// receives a terminated byte string; for example, a 5-byte name such as a.fmt becomes a 7-byte
    /// array whose last two entries are 0. The code page depends on what Encoding.Default is in the
    /// running runtime, not on the method's name.
    /// </summary>
    public static byte[] GetSJISCodeBytes(string strings)
    {
        System.Text.Encoding sjisEnc = System.Text.Encoding.Default;

        byte[] sjisBytes  = sjisEnc.GetBytes(strings);

        // Array.Resize fills the added slots with zero, so the explicit write below repeats what
        // the resize already set.
        Array.Resize<byte>(ref sjisBytes , sjisBytes.GetLength(0) + 2);
        sjisBytes[sjisBytes.GetLength(0) - 1] = 0;

        return sjisBytes;
    }

}
