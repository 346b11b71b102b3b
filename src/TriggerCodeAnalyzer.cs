/*
 * Converts between a compact text trigger code and a TriggerSetting object, and turns the stored
 * trigger setting into readable sentences. A code has a start part, a 'T', an optional 'Y' export
 * marker with a granularity, and an end part, for example 'B3A10TY100C5000'. Each part starts with
 * a type letter, followed by that type's numbers and letters and then optional capture options.
 * CodeToTriggerSetting walks the code with private helpers that pull the first int, long or float
 * out of a substring and read capture options, and TriggerSettingToCode writes the same layout
 * back. All parsing shares the static errorFlag: CodeToTriggerSetting clears it first, each
 * failure sets it and prints a console warning, number helpers skip parsing once it is set, and
 * the method returns null if it is set at the end.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace PowerTool
{
    /// <summary>
    /// Has no instance state. Its only mutable state is the static errorFlag, which every parse
    /// step reads and writes, so the outcome of the last CodeToTriggerSetting call stays visible
    /// through FlagError until the next call clears it.
    /// </summary>
    static class TriggerCodeAnalyzer
    {
        //定义报错信息
        private static string ErrorInfo = "Invalid Trigger Code!";
        /// <summary>
        /// Every reported failure prints these two joined as "Warning: Invalid Trigger Code!"
        /// together with a Console.Beep. Several checks can fire for one bad code, so a single call
        /// may beep and print more than once.
        /// </summary>
        private static string ErrorTitle = "Warning";
        //定义全局变量
        public static bool errorFlag = false;

        /// <summary>
        /// 通过字符串获取触发设置
        /// </summary>
        /// <param name="code">触发代码</param>
        /// <returns>TriggerSetting，代码无效时为null</returns>
        public static TriggerSetting CodeToTriggerSetting(String code)
        {

            // Parses in a fixed order. It splits at 'T', strips any 'Y' export prefix from the end
            // part, and parses the start part. Only if nothing has failed by then does it parse
            // the end part. Most failed checks beep, print, set errorFlag and let parsing go on,
            // while index and parse exceptions jump straight to the catch. All results are written
            // into this one object, which is returned only if errorFlag is still false at the end.
            TriggerSetting triggerSettingStruct = new TriggerSetting();

            //初始化结构体
            triggerSettingStruct.start.capBefore = CaptureBefore.N;
            // These defaults mean that a part without capture options ends with no before-capture,
            // no after-delay and no stop capture. The branches below overwrite them only when the
            // options are present in the code.
            triggerSettingStruct.start.capAfter = CaptureAfter.N;
            triggerSettingStruct.stop.isCaptureAfter = IsCapture.N;

            // The flag is static and the number helpers read it, so it must be cleared before
            // parsing. A failure left over from an earlier call would otherwise make every helper
            // skip its parse and return 0, and this method would return null for a valid code.
            errorFlag = false;

            // Uppercasing first lets every comparison below use capital letters only, so 'b3tc50'
            // parses like 'B3TC50'. This call sits before the try, so a null code throws out of
            // the method instead of producing a null result.
            String _UpperCode = code.ToUpperInvariant();

            try
            {
                //分析Code
                if (_UpperCode.Length > 0)
                {
                    // Splits at every 'T'. The start part is what comes before the first 'T', and
                    // the end part is what lies between the first and the second. A code without
                    // 'T' gives one piece, so reading subCodes[1] throws into the catch. Pieces
                    // after a second 'T' are never read. Example: 'AB200TY10C500' gives 'AB200'
                    // and 'Y10C500'.
                    string[] subCodes = _UpperCode.Split('T');
                    string startCode = subCodes[0];
                    string endCode = subCodes[1];

                    //获取Export部分语句代码，有则获取，同时移除，无则直接跳过
                    bool y = true;
                    // Strips leading 'Y' export markers from the end part. Each pass reads
                    // endCode[0], so an end part that is empty, or that becomes empty after the
                    // marker and its digits, throws and is rejected by the catch. The loop ends
                    // only on a character other than 'Y', so the end part is not empty afterwards.
                    while (y)
                    {
                        char cha = endCode[0];
                        switch (cha)
                        {
                            // Consecutive markers such as 'Y10Y100' are each consumed. The last
                            // number read decides the granularity, and exportCsv stays true.
                            case 'Y':
                                triggerSettingStruct.stop.exportCsv = true;
                                endCode = endCode.Substring(1);//移除，用于下一步操作判断是否为A或B
                                //分离字符串连接起来的数字
                                String tempString = "";
                                int tempInt;
                                // Collects the digits after 'Y' one character at a time. Example:
                                // 'Y100C50' leaves tempString '100' and endCode 'C50'. If the
                                // digits run to the end of the part, as in 'Y100', endCode[0] on
                                // the empty string throws and the catch rejects the code, because
                                // an end type must follow.
                                while (int.TryParse(endCode[0].ToString(), out tempInt))
                                {
                                    tempString += endCode[0].ToString();
                                    endCode = endCode.Substring(1); //移除，用于下一步操作判断是否为B
                                }
                                //赋值
                                if (tempString.Length > 0)
                                {
                                    // Only the powers of ten 1, 10, 100, 1000 and 10000 are
                                    // accepted, so 'Y20' is reported as invalid. A digit run too
                                    // long for int makes int.Parse throw an OverflowException,
                                    // which the catch reports. An invalid value leaves
                                    // exportGranularity unchanged.
                                    int ExportPoint = int.Parse(tempString);
                                    if (ExportPoint == 1 || ExportPoint == 10 || ExportPoint == 100 || ExportPoint == 1000 || ExportPoint == 10000)
                                        triggerSettingStruct.stop.exportGranularity = ExportPoint;
                                    else
                                    {
                                        // A bad granularity stops neither this loop nor the
                                        // start-part parse. However, with errorFlag set, every
                                        // later number helper skips its parse, returns 0 and
                                        // prints the warning again, and the end part is skipped
                                        // entirely.
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                else
                                    triggerSettingStruct.stop.exportGranularity = 1;
                                break;
                            // Any character other than 'Y' ends the prefix and is left in place as
                            // the end type letter.
                            default:
                                y = false;
                                break;
                        }
                    }
                    //判断启动代码
                    if (!string.IsNullOrEmpty(startCode))
                    {
                        // The start type is the first character of the start part. Each branch
                        // below compares it with the name of a StartType member. A first character
                        // outside 'A' to 'E', whether a letter or not, is rejected by the range
                        // check after this block.
                        if (Char.IsLetter(startCode[0]))
                        {
                            // Start type A takes only optional capture options. These are nothing,
                            // 'B' with a count of samples captured before the trigger, or 'A' with
                            // a count for a delayed capture after it. Example: 'AB200' sets
                            // capBefore B and beforeNum 200.
                            if (startCode[0].ToString() == StartType.A.ToString())
                            {
                                triggerSettingStruct.start.startType = StartType.A;
                                //判断子码中是否有Capture、Delay或同时有
                                string subStartCode = startCode.Substring(1);
                                // An empty remainder is accepted and keeps both capture modes at
                                // their N defaults. 'AB' with no count is also accepted, and
                                // beforeNum then keeps the value of a new TriggerSetting.
                                if (!string.IsNullOrEmpty(subStartCode))
                                {
                                    // The options must begin with 'A' or 'B', and the other letter
                                    // must not appear anywhere after that. This means
                                    // before-capture and after-delay cannot be combined in one
                                    // start part: 'AB10A5' and 'A5' are both rejected. Because &&
                                    // binds tighter than ||, the test is an A-only case or a
                                    // B-only case.
                                    if (subStartCode[0] == 'A' && subStartCode.IndexOf("B") == -1 || (subStartCode[0]=='B') && subStartCode.IndexOf("A") == -1)
                                    {
                                        // Each of these four calls re-parses the same string and
                                        // yields the same result. The nested errorFlag checks skip
                                        // the later calls once a call has set the flag, so a bad
                                        // count is not parsed repeatedly.
                                        triggerSettingStruct.start.capBefore = getStartOrderInform(subStartCode).start.capBefore;
                                        if (!errorFlag)
                                        {
                                            triggerSettingStruct.start.beforeNum = getStartOrderInform(subStartCode).start.beforeNum;
                                            if (!errorFlag)
                                            {
                                                triggerSettingStruct.start.capAfter = getStartOrderInform(subStartCode).start.capAfter;
                                                if (!errorFlag)
                                                {
                                                    triggerSettingStruct.start.afterNum = getStartOrderInform(subStartCode).start.afterNum;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reached for options that break the one-letter rule, for
                                        // example 'A5' or 'AA5B2'.
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                            }
                            // Start type B needs a marker count directly after the letter. After
                            // the count, the first letter begins the optional capture options.
                            // Example: 'B3A10' gives markerNum 3, then capAfter A with afterNum
                            // 10.
                            if (startCode[0].ToString() == StartType.B.ToString())
                            {
                                triggerSettingStruct.start.startType = StartType.B;

                                string subStartCode = startCode.Substring(1);
                                if (!string.IsNullOrEmpty(subStartCode))
                                {
                                    if (Char.IsNumber(subStartCode[0]))
                                    {
                                        // Reads only the leading run of digits, so for '3A10' it
                                        // returns 3. A count above int.MaxValue sets errorFlag,
                                        // which skips the rest of this branch.
                                        triggerSettingStruct.start.markerNum = getFirstIntCountfromString(subStartCode);
                                        if (!errorFlag)
                                        {
                                            // The first letter marks where the marker count ends.
                                            // If the part has no letter, it held only the count
                                            // and no capture options are parsed.
                                            int indexStart = -1;
                                            //子字符串截断
                                            for (int i = 0; i < subStartCode.Length; i++)
                                            {
                                                if (Char.IsLetter(subStartCode[i]))
                                                {
                                                    indexStart = i;
                                                    break;
                                                }
                                            }
                                            if (indexStart >= 0)
                                            {
                                                string advancedStartCode = subStartCode.Substring(indexStart);
                                                //判断子码中是否有Capture、Delay或同时有
                                                if (!string.IsNullOrEmpty(advancedStartCode))
                                                {
                                                    // The same one-of-'A'-or-'B' rule as for start type
                                                    // A applies to the options after the count. 'B3X'
                                                    // therefore ends in the report below.
                                                    if (advancedStartCode[0] == 'A' && advancedStartCode.IndexOf("B") == -1 || (advancedStartCode[0] == 'B') && advancedStartCode.IndexOf("A") == -1)
                                                    {
                                                        triggerSettingStruct.start.capBefore = getStartOrderInform(advancedStartCode).start.capBefore;
                                                        if (!errorFlag)
                                                        {
                                                            triggerSettingStruct.start.beforeNum = getStartOrderInform(advancedStartCode).start.beforeNum;
                                                            if (!errorFlag)
                                                            {
                                                                triggerSettingStruct.start.capAfter = getStartOrderInform(advancedStartCode).start.capAfter;
                                                                if (!errorFlag)
                                                                {
                                                                    triggerSettingStruct.start.afterNum = getStartOrderInform(advancedStartCode).start.afterNum;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Console.Beep();
                                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                        errorFlag = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reached when 'B' is followed by something other than a
                                        // digit, for example 'BA10'.
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                else
                                {
                                    // Reached for a bare 'B', because a marker count is required.
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }
                            }
                            // Start type C needs a time count followed by a time-scale letter, so
                            // 'C10' alone is rejected while 'C10B' is accepted. The display
                            // methods show scale A as "s" and B as "ms". Example: 'C10BB50' gives
                            // timeNum 10, timeScale B, capBefore B and beforeNum 50.
                            if (startCode[0].ToString() == StartType.C.ToString())
                            {
                                triggerSettingStruct.start.startType = StartType.C;
                                string subStartCode = startCode.Substring(1);

                                if (!string.IsNullOrEmpty(subStartCode))
                                {
                                    if (Char.IsNumber(subStartCode[0]))
                                    {
                                        // The count is read as a long. errorFlag is not checked
                                        // before the scan below, so after an overflow the scale
                                        // and options are still examined, while the method still
                                        // returns null.
                                        triggerSettingStruct.start.timeNum = getFirstLongCountfromString(subStartCode);
                                        // The first letter after the digits is taken as the scale
                                        // letter. If there is none, the code is reported below,
                                        // because a scale is required.
                                        int indexStart = -1;
                                        //子字符串截断
                                        for (int i = 0; i < subStartCode.Length; i++)
                                        {
                                            if (Char.IsLetter(subStartCode[i]))
                                            {
                                                indexStart = i;
                                                break;
                                            }
                                        }
                                        if (indexStart >= 0)
                                        {
                                            string advancedStartCode = subStartCode.Substring(indexStart);

                                            if (!string.IsNullOrEmpty(advancedStartCode))
                                            {
                                                // A scale letter other than 'A' or 'B' is reported,
                                                // but parsing continues. Neither assignment below
                                                // matches in that case, so timeScale keeps its
                                                // earlier value. The code still fails overall.
                                                if (!(advancedStartCode[0] == 'A' || advancedStartCode[0] == 'B'))
                                                {
                                                    Console.Beep();
                                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                    errorFlag = true;
                                                }
                                                if (advancedStartCode[0].ToString() == TimeScale.A.ToString())
                                                {
                                                    triggerSettingStruct.start.timeScale = TimeScale.A;
                                                }
                                                if (advancedStartCode[0].ToString() == TimeScale.B.ToString())
                                                {
                                                    triggerSettingStruct.start.timeScale = TimeScale.B;
                                                }

                                                // Everything after the single scale letter is
                                                // capture options, checked with the same one-letter
                                                // rule as start type A. An empty remainder means
                                                // none.
                                                string subadvancedStartCode = advancedStartCode.Substring(1);
                                                //判断子码中是否有Capture、Delay或同时有
                                                if (!string.IsNullOrEmpty(subadvancedStartCode))
                                                {
                                                    if (subadvancedStartCode[0] == 'A' && subadvancedStartCode.IndexOf("B") == -1 || (subadvancedStartCode[0] == 'B') && subadvancedStartCode.IndexOf("A") == -1)
                                                    {
                                                        triggerSettingStruct.start.capBefore = getStartOrderInform(subadvancedStartCode).start.capBefore;
                                                        if (!errorFlag)
                                                        {
                                                            triggerSettingStruct.start.beforeNum = getStartOrderInform(subadvancedStartCode).start.beforeNum;
                                                            if (!errorFlag)
                                                            {
                                                                triggerSettingStruct.start.capAfter = getStartOrderInform(subadvancedStartCode).start.capAfter;
                                                                if (!errorFlag)
                                                                {
                                                                    triggerSettingStruct.start.afterNum = getStartOrderInform(subadvancedStartCode).start.afterNum;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Console.Beep();
                                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                        errorFlag = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Console.Beep();
                                                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                errorFlag = true;
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the count has no scale letter after it,
                                            // for example 'C10'.
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        // Reached when 'C' is followed by a non-digit, for example
                                        // 'CB'.
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                else
                                {
                                    // Reached for a bare 'C', because both a count and a scale are
                                    // required.
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }

                            }
                            // Start type D reads a field letter, a condition letter and a
                            // threshold, in that order, then optional capture options. Example:
                            // 'DBA2.5B100' gives field B, condition A, value 2.5, capBefore B and
                            // beforeNum 100. The display methods name field B "Avg Pwr" and
                            // condition A ">=".
                            if (startCode[0].ToString() == StartType.D.ToString())
                            {
                                triggerSettingStruct.start.startType = StartType.D;

                                string subStartCode = startCode.Substring(1);

                                if (!string.IsNullOrEmpty(subStartCode))
                                {
                                    string AString = subStartCode[0].ToString();// 获得对比对象
                                    // Enum.Parse throws for a letter that is not a CaptureField
                                    // name, and the outer catch reports it; a digit, which
                                    // Enum.Parse would take as a number, is thrown out first.
                                    // The input was uppercased, so case does not matter.
                                    if (!Char.IsLetter(subStartCode[0])) throw new FormatException(AString);
                                    CaptureField _field = (CaptureField)Enum.Parse(typeof(CaptureField), AString);

                                    // Copies the parsed member into start.field. A parsed member
                                    // that has no case here would leave start.field unchanged.
                                    switch (_field)
                                    {
                                        case CaptureField.A:
                                            triggerSettingStruct.start.field = CaptureField.A;
                                            break;
                                        case CaptureField.B:
                                            triggerSettingStruct.start.field = CaptureField.B;
                                            break;
                                        case CaptureField.C:
                                            triggerSettingStruct.start.field = CaptureField.C;
                                            break;
                                        case CaptureField.D:
                                            triggerSettingStruct.start.field = CaptureField.D;
                                            break;
                                        case CaptureField.E:
                                            triggerSettingStruct.start.field = CaptureField.E;
                                            break;
                                        case CaptureField.F:
                                            triggerSettingStruct.start.field = CaptureField.F;
                                            break;
                                        case CaptureField.G:
                                            triggerSettingStruct.start.field = CaptureField.G;
                                            break;
                                        case CaptureField.H:
                                            triggerSettingStruct.start.field = CaptureField.H;
                                            break;
                                        case CaptureField.I:
                                            triggerSettingStruct.start.field = CaptureField.I;
                                            break;
                                    }
                                    string subStartCode1 = subStartCode.Substring(1);
                                    //判断空格
                                    if (!string.IsNullOrEmpty(subStartCode1))
                                    {
                                        //判断数据处理部分
                                        string BString = subStartCode1[0].ToString();
                                        if (!Char.IsLetter(subStartCode1[0])) throw new FormatException(BString);
                                        // The condition letter is parsed the same way as the
                                        // field: a digit is refused first, and a letter that is
                                        // not a Condition member name makes Enum.Parse throw into
                                        // the catch.
                                        switch ((Condition)Enum.Parse(typeof(Condition), BString))
                                        {
                                            case Condition.A:
                                                triggerSettingStruct.start.condition = Condition.A;
                                                break;
                                            case Condition.B:
                                                triggerSettingStruct.start.condition = Condition.B;
                                                break;
                                            case Condition.C:
                                                triggerSettingStruct.start.condition = Condition.C;
                                                break;
                                            case Condition.D:
                                                triggerSettingStruct.start.condition = Condition.D;
                                                break;
                                        }

                                        // The threshold value is required right after the condition
                                        // letter.
                                        string subStartCode2 = subStartCode1.Substring(1);
                                        //判断空格
                                        if (!string.IsNullOrEmpty(subStartCode2) && (Char.IsNumber(subStartCode2[0]) || subStartCode2[0] == '.'))
                                        {

                                            // The threshold may start with '.', so 'DAA.5' gives
                                            // 0.5. The helper takes digits and dots up to the
                                            // first other character, so a run like '1.2.3' fails
                                            // float parsing and sets errorFlag. The flag is not
                                            // checked before the options scan below.
                                            triggerSettingStruct.start.value = getFirstCountfromString(subStartCode2);
                                            // The first letter after the threshold starts the
                                            // capture options. With no letter, the threshold ends
                                            // the part.
                                            int indexStart = -1;
                                            //子字符串截断
                                            for (int i = 0; i < subStartCode2.Length; i++)
                                            {
                                                if (Char.IsLetter(subStartCode2[i]))
                                                {
                                                    indexStart = i;
                                                    break;
                                                }
                                            }
                                            if (indexStart >= 0)
                                            {
                                                string advancedStartCode = subStartCode2.Substring(indexStart);

                                                //判断子码中是否有Capture、Delay或同时有
                                                if (!string.IsNullOrEmpty(advancedStartCode))
                                                {
                                                    // The same one-of-'A'-or-'B' rule as start type A
                                                    // applies here. Example: '2.5A10B5' is rejected.
                                                    if (advancedStartCode[0] == 'A' && advancedStartCode.IndexOf("B") == -1 || (advancedStartCode[0] == 'B') && advancedStartCode.IndexOf("A") == -1)
                                                    {
                                                        triggerSettingStruct.start.capBefore = getStartOrderInform(advancedStartCode).start.capBefore;
                                                        if (!errorFlag)
                                                        {
                                                            triggerSettingStruct.start.beforeNum = getStartOrderInform(advancedStartCode).start.beforeNum;
                                                            if (!errorFlag)
                                                            {
                                                                triggerSettingStruct.start.capAfter = getStartOrderInform(advancedStartCode).start.capAfter;
                                                                if (!errorFlag)
                                                                {
                                                                    triggerSettingStruct.start.afterNum = getStartOrderInform(advancedStartCode).start.afterNum;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Console.Beep();
                                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                        errorFlag = true;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when nothing follows the condition, or when
                                            // the next character is neither a digit nor '.', for
                                            // example 'DBA' or 'DBAX'.
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        // Reached when a field letter has no condition after it,
                                        // for example 'DB'.
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }

                                }
                                else
                                {
                                    // Reached for a bare 'D', because a field, a condition and a
                                    // threshold are all required.
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }

                            }
                            // Start type E takes only optional capture options, like start type A.
                            // An empty remainder is fine, but a non-letter after 'E' is rejected.
                            // Example: 'EA20' sets capAfter A and afterNum 20, while 'E5' and
                            // 'EAB' fail.
                            if (startCode[0].ToString() == StartType.E.ToString())
                            {
                                triggerSettingStruct.start.startType = StartType.E;

                                string subStartCode = startCode.Substring(1);
                                //判断空格
                                if (!string.IsNullOrEmpty(subStartCode))
                                {
                                    //判断数据处理部分
                                    if (Char.IsLetter(subStartCode[0]))
                                    {
                                        if (subStartCode[0] == 'A' && subStartCode.IndexOf("B") == -1 || (subStartCode[0] == 'B') && subStartCode.IndexOf("A") == -1)
                                        {
                                            triggerSettingStruct.start.capBefore = getStartOrderInform(subStartCode).start.capBefore;
                                            if (!errorFlag)
                                            {
                                                triggerSettingStruct.start.beforeNum = getStartOrderInform(subStartCode).start.beforeNum;
                                                if (!errorFlag)
                                                {
                                                    triggerSettingStruct.start.capAfter = getStartOrderInform(subStartCode).start.capAfter;
                                                    if (!errorFlag)
                                                    {
                                                        triggerSettingStruct.start.afterNum = getStartOrderInform(subStartCode).start.afterNum;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                            }
                        }
                        // Catches a first character that is either a letter outside 'A' to 'E',
                        // such as 'F', or not a letter at all, such as '5'. None of the branches
                        // above matches these, so nothing else reports them.
                        if (startCode[0] < 'A' || startCode[0] > 'E')
                        {
                            Console.Beep();
                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                            errorFlag = true;
                        }
                    }
                    // A code beginning with 'T' has an empty start part and is rejected here,
                    // because a start type is required.
                    if (string.IsNullOrEmpty(startCode))
                    {
                        Console.Beep();
                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                        errorFlag = true;
                    }
                    //判断结束代码
                    if (!errorFlag)
                    {
                        // The end part is examined only when the start part and the export prefix
                        // raised no error, so a start failure never leads to end-part reports.
                        if (!string.IsNullOrEmpty(endCode))
                        {
                            // The end type is the first character left after the export prefix. A
                            // non-letter is rejected in the else below, and a letter outside 'A'
                            // to 'E' is rejected by the range check at the end of this block.
                            if (Char.IsLetter(endCode[0]))
                            {

                                // End type A takes only an optional capture option, which must
                                // begin with 'A'. The stop side has no before-capture. Example:
                                // 'AA500' sets isCaptureAfter A and afterNum 500, while 'AB' and
                                // 'A5' are rejected.
                                if (endCode[0].ToString() == EndType.A.ToString())
                                {
                                    triggerSettingStruct.stop.endType = EndType.A;
                                    string subStopCode = endCode.Substring(1);
                                    if (!string.IsNullOrEmpty(subStopCode))
                                    {
                                        if (subStopCode[0] == 'A')
                                        {
                                            // Both calls parse the same string and yield the same
                                            // result. The flag check skips the second call once
                                            // the first has reported a missing or non-numeric
                                            // count, such as the bare 'AA'.
                                            triggerSettingStruct.stop.isCaptureAfter = getStopCaptureInform(subStopCode).stop.isCaptureAfter;
                                            if (!errorFlag)
                                            {
                                                triggerSettingStruct.stop.afterNum = getStopCaptureInform(subStopCode).stop.afterNum;
                                            }
                                        }
                                        else
                                        {
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                }
                                // End type B needs a marker count. After the count, the first
                                // letter starts the optional capture option, which must be 'A'.
                                // Example: 'B2A40' gives markerNum 2, isCaptureAfter A and
                                // afterNum 40, while 'B2X' is rejected.
                                if (endCode[0].ToString() == EndType.B.ToString())
                                {
                                    triggerSettingStruct.stop.endType = EndType.B;
                                    string subStopCode = endCode.Substring(1);
                                    if (!string.IsNullOrEmpty(subStopCode))
                                    {
                                        if (Char.IsNumber(subStopCode[0]))
                                        {
                                            triggerSettingStruct.stop.markerNum = getFirstIntCountfromString(subStopCode);
                                            if (!errorFlag)
                                            {

                                                int indexStop = -1;
                                                //子字符串截断
                                                for (int i = 0; i < subStopCode.Length; i++)
                                                {
                                                    if (Char.IsLetter(subStopCode[i]))
                                                    {
                                                        indexStop = i;
                                                        break;
                                                    }
                                                }
                                                if (indexStop >= 0)
                                                {
                                                    string advancedStopCode = subStopCode.Substring(indexStop);
                                                    if (!string.IsNullOrEmpty(advancedStopCode))
                                                    {
                                                        if (advancedStopCode[0] == 'A')
                                                        {
                                                            triggerSettingStruct.stop.isCaptureAfter = getStopCaptureInform(advancedStopCode).stop.isCaptureAfter;
                                                            if (!errorFlag)
                                                            {
                                                                triggerSettingStruct.stop.afterNum = getStopCaptureInform(advancedStopCode).stop.afterNum;

                                                            }
                                                        }
                                                        else
                                                        {
                                                            Console.Beep();
                                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                            errorFlag = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when 'B' is followed by a non-digit, for
                                            // example 'BX'.
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        // Reached for a bare 'B' end part, because a marker count
                                        // is required.
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                // End type C counts samples as a long. The rest is parsed as for
                                // end type B. Example: 'C100000A50' gives samplesNum 100000 and a
                                // capture of 50 samples after the trigger.
                                if (endCode[0].ToString() == EndType.C.ToString())
                                {
                                    triggerSettingStruct.stop.endType = EndType.C;
                                    string subStopCode = endCode.Substring(1);
                                    //判断空格
                                    if (!string.IsNullOrEmpty(subStopCode))
                                    {
                                        //判断数据处理部分
                                        if (Char.IsNumber(subStopCode[0]))
                                        {

                                            triggerSettingStruct.stop.samplesNum = getFirstLongCountfromString(subStopCode); //Values up to 9223372036854775807
                                            int indexStop = -1;
                                            //子字符串截断
                                            for (int i = 0; i < subStopCode.Length; i++)
                                            {
                                                if (Char.IsLetter(subStopCode[i]))
                                                {
                                                    indexStop = i;
                                                    break;
                                                }
                                            }
                                            if (indexStop >= 0)
                                            {
                                                string advancedStopCode = subStopCode.Substring(indexStop);

                                                //判断子码中是否有Capture、Delay或同时有
                                                if (!string.IsNullOrEmpty(advancedStopCode))
                                                {
                                                    if (advancedStopCode[0] == 'A')
                                                    {
                                                        triggerSettingStruct.stop.isCaptureAfter = getStopCaptureInform(advancedStopCode).stop.isCaptureAfter;
                                                        if (!errorFlag)
                                                        {
                                                            triggerSettingStruct.stop.afterNum = getStopCaptureInform(advancedStopCode).stop.afterNum;

                                                        }
                                                    }
                                                    else
                                                    {
                                                        Console.Beep();
                                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                        errorFlag = true;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                // End type D follows start type C: a long time count, a required
                                // scale letter 'A' or 'B', then an optional capture option that
                                // must be 'A'. Example: 'D30AA5' gives timeNum 30, timeScale A and
                                // afterNum 5, while 'D30' alone is rejected.
                                if (endCode[0].ToString() == EndType.D.ToString())
                                {
                                    triggerSettingStruct.stop.endType = EndType.D;
                                    string subStopCode = endCode.Substring(1);

                                    if (!string.IsNullOrEmpty(subStopCode))
                                    {
                                        if (Char.IsNumber(subStopCode[0]))
                                        {
                                            triggerSettingStruct.stop.timeNum = getFirstLongCountfromString(subStopCode);
                                            int indexStop = -1;
                                            //子字符串截断
                                            for (int i = 0; i < subStopCode.Length; i++)
                                            {
                                                if (Char.IsLetter(subStopCode[i]))
                                                {
                                                    indexStop = i;
                                                    break;
                                                }
                                            }
                                            if (indexStop >= 0)
                                            {
                                                string advancedStopCode = subStopCode.Substring(indexStop);

                                                if (!string.IsNullOrEmpty(advancedStopCode))
                                                {
                                                    // As on the start side, a bad scale letter is
                                                    // reported but parsing goes on, leaving timeScale
                                                    // unchanged.
                                                    if (!(advancedStopCode[0] == 'A' || advancedStopCode[0] == 'B'))
                                                    {
                                                        Console.Beep();
                                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                        errorFlag = true;
                                                    }
                                                    if (advancedStopCode[0].ToString() == TimeScale.A.ToString())
                                                    {
                                                        triggerSettingStruct.stop.timeScale = TimeScale.A;
                                                    }
                                                    if (advancedStopCode[0].ToString() == TimeScale.B.ToString())
                                                    {
                                                        triggerSettingStruct.stop.timeScale = TimeScale.B;
                                                    }
                                                    string subadvancedStopCode = advancedStopCode.Substring(1);
                                                    //判断子码中是否有Capture、Delay或同时有
                                                    if (!string.IsNullOrEmpty(subadvancedStopCode))
                                                    {
                                                        if (subadvancedStopCode[0] == 'A')
                                                        {
                                                            triggerSettingStruct.stop.isCaptureAfter = getStopCaptureInform(subadvancedStopCode).stop.isCaptureAfter;
                                                            if (!errorFlag)
                                                            {
                                                                triggerSettingStruct.stop.afterNum = getStopCaptureInform(subadvancedStopCode).stop.afterNum;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Console.Beep();
                                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                            errorFlag = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    Console.Beep();
                                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                    errorFlag = true;
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the time count has no scale letter
                                                // after it, for example 'D30'.
                                                Console.Beep();
                                                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                errorFlag = true;
                                            }
                                        }
                                        else
                                        {
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                // End type E follows start type D, with two differences. The
                                // letters are checked against explicit lists before Enum.Parse, so
                                // bad letters are reported here instead of in the catch. The
                                // threshold must also begin with a digit, not '.'. Example:
                                // 'EGB3.3A10' gives field G, condition B, value 3.3 and afterNum
                                // 10.
                                if (endCode[0].ToString() == EndType.E.ToString())
                                {
                                    triggerSettingStruct.stop.endType = EndType.E;
                                    string subStopCode = endCode.Substring(1);
                                    //判断空格
                                    if (!string.IsNullOrEmpty(subStopCode))
                                    {

                                        if (subStopCode[0] == 'A' || subStopCode[0] == 'B' || subStopCode[0] == 'C' || subStopCode[0] == 'D' || subStopCode[0] == 'E' || subStopCode[0] == 'F' || subStopCode[0] == 'G' || subStopCode[0] == 'H' || subStopCode[0] == 'I')
                                        {
                                            string AString = subStopCode[0].ToString();// 获得对比对象
                                            CaptureField _field = (CaptureField)Enum.Parse(typeof(CaptureField), AString);

                                            switch (_field)
                                            {
                                                case CaptureField.A:
                                                    triggerSettingStruct.stop.field = CaptureField.A;
                                                    break;
                                                case CaptureField.B:
                                                    triggerSettingStruct.stop.field = CaptureField.B;
                                                    break;
                                                case CaptureField.C:
                                                    triggerSettingStruct.stop.field = CaptureField.C;
                                                    break;
                                                case CaptureField.D:
                                                    triggerSettingStruct.stop.field = CaptureField.D;
                                                    break;
                                                case CaptureField.E:
                                                    triggerSettingStruct.stop.field = CaptureField.E;
                                                    break;
                                                case CaptureField.F:
                                                    triggerSettingStruct.stop.field = CaptureField.F;
                                                    break;
                                                case CaptureField.G:
                                                    triggerSettingStruct.stop.field = CaptureField.G;
                                                    break;
                                                case CaptureField.H:
                                                    triggerSettingStruct.stop.field = CaptureField.H;
                                                    break;
                                                case CaptureField.I:
                                                    triggerSettingStruct.stop.field = CaptureField.I;
                                                    break;
                                            }
                                            string subStopCode1 = subStopCode.Substring(1);
                                            //判断空格
                                            if (!string.IsNullOrEmpty(subStopCode1))
                                            {
                                                //判断数据处理部分
                                                if (subStopCode1[0] == 'A' || subStopCode1[0] == 'B' || subStopCode1[0] == 'C' || subStopCode1[0] == 'D')
                                                {
                                                    string BString = subStopCode1[0].ToString();
                                                    switch ((Condition)Enum.Parse(typeof(Condition), BString))
                                                    {
                                                        case Condition.A:
                                                            triggerSettingStruct.stop.condition = Condition.A;
                                                            break;
                                                        case Condition.B:
                                                            triggerSettingStruct.stop.condition = Condition.B;
                                                            break;
                                                        case Condition.C:
                                                            triggerSettingStruct.stop.condition = Condition.C;
                                                            break;
                                                        case Condition.D:
                                                            triggerSettingStruct.stop.condition = Condition.D;
                                                            break;
                                                    }

                                                    string subStopCode2 = subStopCode1.Substring(1);
                                                    //判断空格
                                                    if (!string.IsNullOrEmpty(subStopCode2))
                                                    {
                                                        //判断数据处理部分
                                                        if (Char.IsNumber(subStopCode2[0]))
                                                        {

                                                            triggerSettingStruct.stop.value = getFirstCountfromString(subStopCode2);
                                                            // Here a bad threshold such as '1.2.3' stops parsing
                                                            // before the capture option is examined.
                                                            if (!errorFlag)
                                                            {
                                                                //子字符串截断
                                                                int indexStop = -1;
                                                                for (int i = 0; i < subStopCode2.Length; i++)
                                                                {
                                                                    if (Char.IsLetter(subStopCode2[i]))
                                                                    {
                                                                        indexStop = i;
                                                                        break;
                                                                    }
                                                                }
                                                                if (indexStop >= 0)
                                                                {
                                                                    string advancedStopCode = subStopCode2.Substring(indexStop);
                                                                    //判断子码中是否有Capture或跳过
                                                                    if (!string.IsNullOrEmpty(advancedStopCode))
                                                                    {
                                                                        if (advancedStopCode[0] == 'A')
                                                                        {
                                                                            triggerSettingStruct.stop.isCaptureAfter = getStopCaptureInform(advancedStopCode).stop.isCaptureAfter;
                                                                            if (!errorFlag)
                                                                            {
                                                                                triggerSettingStruct.stop.afterNum = getStopCaptureInform(advancedStopCode).stop.afterNum;
                                                                            }
                                                                            // Only this end type requires the capture option to
                                                                            // be exactly 'A' plus the count as int.ToString
                                                                            // writes it. Example: 'A100' has length 4 = 1 + 3
                                                                            // and passes, while 'A100X', and 'A0100' with its
                                                                            // leading zero, both have length 5 and are rejected.
                                                                            if (advancedStopCode.Length > (1 + triggerSettingStruct.stop.afterNum.ToString().Length))
                                                                            {
                                                                                Console.Beep();
                                                                                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                                                errorFlag = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            Console.Beep();
                                                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                                            errorFlag = true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Reached when the threshold does not start with a
                                                            // digit, for example 'EAB.5' or 'EABX'.
                                                            Console.Beep();
                                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                            errorFlag = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Reached when the condition letter has nothing
                                                        // after it, for example 'EAB'.
                                                        Console.Beep();
                                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                        errorFlag = true;
                                                    }
                                                }
                                                else
                                                {
                                                    // Reached when the condition letter is not 'A' to
                                                    // 'D', for example 'EAX'.
                                                    Console.Beep();
                                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                    errorFlag = true;
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the field letter has no condition
                                                // after it, for example 'EA'.
                                                Console.Beep();
                                                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                                errorFlag = true;
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the field letter is not 'A' to 'I', for
                                            // example 'EZ'.
                                            Console.Beep();
                                            Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                            errorFlag = true;
                                        }
                                    }
                                    else
                                    {
                                        Console.Beep();
                                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                        errorFlag = true;
                                    }
                                }
                                // Reports an end type letter outside 'A' to 'E', such as 'F'.
                                // Non-letters were already rejected in the else below.
                                if (endCode[0] < 'A' || endCode[0] > 'E')
                                {
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }
                            }
                            else
                            {
                                Console.Beep();
                                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                errorFlag = true;
                            }

                        }
                    }
                    if (string.IsNullOrEmpty(endCode))
                    {
                        Console.Beep();
                        Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                        errorFlag = true;
                    }
                }
                else
                {
                    // An empty code is not an error. It yields manual start and stop types, zero
                    // counts and values, no capture options and granularity 1. exportCsv is not
                    // set here, so it keeps the value of a new TriggerSetting.
                    triggerSettingStruct.start.startType = StartType.A;
                    triggerSettingStruct.start.markerNum = 0;
                    triggerSettingStruct.start.field = CaptureField.A;
                    triggerSettingStruct.start.condition = Condition.A;
                    triggerSettingStruct.start.value = 0;
                    triggerSettingStruct.start.capBefore = CaptureBefore.N;
                    triggerSettingStruct.start.beforeNum = 0;
                    triggerSettingStruct.start.capAfter = CaptureAfter.N;
                    triggerSettingStruct.start.afterNum = 0;
                    triggerSettingStruct.start.timeNum = 0;
                    triggerSettingStruct.start.timeScale = TimeScale.A;
                    triggerSettingStruct.stop.endType = EndType.A;
                    triggerSettingStruct.stop.markerNum = 0;
                    triggerSettingStruct.stop.samplesNum = 0;
                    triggerSettingStruct.stop.timeNum = 0;
                    triggerSettingStruct.stop.timeScale = TimeScale.A;
                    triggerSettingStruct.stop.field = CaptureField.A;
                    triggerSettingStruct.stop.condition = Condition.A;
                    triggerSettingStruct.stop.value = 0;
                    triggerSettingStruct.stop.isCaptureAfter = IsCapture.N;
                    triggerSettingStruct.stop.afterNum = 0;
                    triggerSettingStruct.stop.exportGranularity = 1;
                }
            }
            catch
            {
                // Turns any exception from the parse into the same warning and a null result.
                // Examples are reading subCodes[1] or endCode[0] when they do not exist,
                // Enum.Parse failures, the FormatException thrown for a digit in a field or
                // condition position, and an overflowing granularity.
                Console.Beep();
                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                errorFlag = true;
            }
            //如果没有错误，是正确的TriggerCode
            return errorFlag ? null : triggerSettingStruct;
        }
        /// <summary>
        /// 获取StopCapture部分
        /// </summary>
        /// <param name="str">字符</param>
        /// <returns>TriggerSetting</returns>
        private static TriggerSetting getStopCaptureInform(string str)
        {
            // Reads the stop capture option from a string. Non-letters before the first letter are
            // skipped, and only that first letter counts. If it is 'A', digits must follow
            // directly and become afterNum. Any other first letter leaves isCaptureAfter at N.
            // Only the two stop capture fields of the returned object are filled in. Example:
            // 'A25X' gives A and 25, and the 'X' is ignored.
            TriggerSetting triggerSettingStruct = new TriggerSetting();
            triggerSettingStruct.stop.isCaptureAfter = IsCapture.N;

            if (!string.IsNullOrEmpty(str))
            {
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i].ToString().Length != 0 && Char.IsLetter(str[i]))
                    {
                        if (str[i].ToString() == IsCapture.A.ToString())
                        {
                            triggerSettingStruct.stop.isCaptureAfter = IsCapture.A;
                            string subStr = str.Substring(i + 1);
                            // Unlike the start-side options, a bare 'A' with no count is reported
                            // as an error here.
                            if (!string.IsNullOrEmpty(subStr))
                            {
                                //判断是否为数字,是才向下进行
                                if (Char.IsNumber(subStr[0]))
                                {
                                    triggerSettingStruct.stop.afterNum = getFirstIntCountfromString(subStr);
                                }
                                else
                                {
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }
                            }
                            else
                            {
                                Console.Beep();
                                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                errorFlag = true;
                            }
                        }
                        // The loop ends at the first letter whatever that letter is, so later
                        // letters are never examined.
                        break;
                    }
                }
            }
            return triggerSettingStruct;
        }
        /// <summary>
        /// 获取StartAfter部分
        /// </summary>
        /// <param name="str">字符</param>
        /// <returns>TriggerSetting</returns>
        private static TriggerSetting getStartOrderInform(string str)
        {
            // Reads start capture options. Every letter is examined: 'B' sets capBefore and takes
            // the digits right after it as beforeNum, 'A' sets capAfter and takes its digits as
            // afterNum, and other letters are ignored. A letter with nothing after it keeps its
            // count at the value of a new TriggerSetting. A repeated letter overwrites the earlier
            // count, so 'B10B20' gives beforeNum 20.
            TriggerSetting triggerSettingStruct = new TriggerSetting();
            triggerSettingStruct.start.capBefore = CaptureBefore.N;
            triggerSettingStruct.start.capAfter = CaptureAfter.N;

            if (!string.IsNullOrEmpty(str))
            {
                // Unlike getStopCaptureInform, this loop does not stop at the first letter. It
                // visits every character and acts only on letters.
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i].ToString().Length != 0 && Char.IsLetter(str[i]))
                    {
                        if (str[i].ToString() == CaptureBefore.B.ToString())
                        {
                            triggerSettingStruct.start.capBefore = CaptureBefore.B;
                            string subStr = str.Substring(i + 1);

                            //判断是否为数字,是才向下进行
                            if (!string.IsNullOrEmpty(subStr))
                            {
                                // A 'B' followed by a non-digit, for example 'BX', sets errorFlag.
                                // The callers already reject strings that hold both 'A' and 'B'.
                                if (Char.IsNumber(subStr[0]))
                                {
                                    triggerSettingStruct.start.beforeNum = getFirstIntCountfromString(subStr);
                                }
                                else
                                {
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }
                            }
                        }
                        if (str[i].ToString() == CaptureAfter.A.ToString())
                        {
                            triggerSettingStruct.start.capAfter = CaptureAfter.A;
                            string subStr = str.Substring(i + 1);
                            //判断是否为数字,是才向下进行
                            if (!string.IsNullOrEmpty(subStr))
                            {
                                // A non-digit after 'A', for example 'AX', sets errorFlag in the
                                // same way as for 'B'.
                                if (Char.IsNumber(subStr[0]))
                                {
                                    triggerSettingStruct.start.afterNum = getFirstIntCountfromString(subStr);
                                }
                                else
                                {
                                    Console.Beep();
                                    Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
                                    errorFlag = true;
                                }
                            }

                        }
                    }
                }
            }
            return triggerSettingStruct;
        }
        /// <summary>
        /// 从字符串中截取数据，用于Code的分析，识别操作码后的数字
        /// </summary>
        /// <param name="s">字符串</param>
        /// <returns>整数</returns>
        private static long getFirstLongCountfromString(string s)
        {
            // Returns the first run of digits in s as a long. It skips to the first digit, extends
            // the run up to the next non-digit or the end, and parses that slice. Example: '120A5'
            // gives the slice '120' and 120. If there is no digit, or long.Parse rejects the slice
            // (for instance a value above long.MaxValue), it sets errorFlag and returns 0.
            long number = 0;
            int indexStart = -1;
            int i = 0;
            for (; i < s.Length; i++)
            {
                if (Char.IsNumber(s[i]))
                {
                    indexStart = i;
                    break;
                }

            }
            // indexStop defaults to the last character, so a number that runs to the end of s,
            // such as '120', is taken whole.
            int indexStop = s.Length - 1;
            if (indexStart == -1)
            {
                errorFlag = true;
            }
            else
            {
                // The second scan resumes at the first digit, because i is not reset.
                for (; i < s.Length; i++)
                {
                    if (!Char.IsNumber(s[i]))
                    {
                        indexStop = i - 1;
                        break;
                    }
                }
            }

            // Parsing is skipped whenever errorFlag is already set, including when an earlier step
            // of CodeToTriggerSetting set it. In that case 0 is returned.
            if (!errorFlag)
            {
                string subs = s.Substring(indexStart, indexStop - indexStart + 1);
                try
                {
                    number = long.Parse(subs);
                }
                catch
                {
                    errorFlag = true;
                }
            }
            // This report depends on the flag, not on this call, so a flag set earlier makes every
            // later helper call beep and print again.
            if (errorFlag)
            {
                Console.Beep();
                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
            }
            return number;
        }
        /// <summary>
        /// 从字符串中截取数据，用于Code的分析，识别操作码后的数字
        /// </summary>
        /// <param name="s">字符串</param>
        /// <returns>整数</returns>
        private static int getFirstIntCountfromString(string s)
        {
            // Uses the same scan as getFirstLongCountfromString but parses an int, so counts above
            // int.MaxValue (2147483647) set errorFlag. Example: '300B' gives 300. Char.IsNumber
            // also accepts non-ASCII numerals such as superscript digits, which int.Parse rejects,
            // so those end in an error rather than a value.
            int number = 0;
            int indexStart = -1;
            int i = 0;
            for (; i < s.Length; i++)
            {
                if (Char.IsNumber(s[i]))
                {
                    indexStart = i;
                    break;
                }

            }
            int indexStop = s.Length - 1;
            if (indexStart == -1)
            {
                errorFlag = true;
            }
            else
            {
                for (; i < s.Length; i++)
                {
                    if (!Char.IsNumber(s[i]))
                    {
                        indexStop = i - 1;
                        break;
                    }
                }
            }

            // As with the long version, parsing is skipped and 0 is returned when the flag is
            // already set on entry.
            if (!errorFlag)
            {
                string subs = s.Substring(indexStart, indexStop - indexStart + 1);
                try
                {
                    number = int.Parse(subs);
                }
                catch
                {
                    errorFlag = true;
                }
            }
            if (errorFlag)
            {
                Console.Beep();
                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
            }
            return number;
        }
        /// <summary>
        /// 从字符串中截取数据，用于Code的分析，识别操作码后的数字
        /// </summary>
        /// <param name="s">字符串</param>
        /// <returns>浮点数</returns>
        private static float getFirstCountfromString(string s)
        {
            // Works like the integer helpers, but both digits and '.' belong to the number. The
            // slice is parsed with the invariant culture, so '.' is the decimal separator
            // regardless of the machine's culture. Example: '2.5A10' gives 2.5. A slice such as
            // '1.2.3' or a lone '.' fails float.Parse, sets errorFlag and returns 0.
            float number = 0;
            int indexStart = -1;
            int i = 0;
            for (; i < s.Length; i++)
            {
                if (Char.IsNumber(s[i]) || s[i] == '.')
                {
                    indexStart = i;
                    break;
                }

            }
            int indexStop = s.Length - 1;
            if (indexStart == -1)
            {
                errorFlag = true;
            }
            else
            {
                for (; i < s.Length; i++)
                {
                    if (!Char.IsNumber(s[i]) && !(s[i] == '.'))
                    {
                        indexStop = i - 1;
                        break;
                    }
                }
            }

            if (!errorFlag)
            {
                string subs = s.Substring(indexStart, indexStop - indexStart + 1);
                try
                {
                    number = float.Parse(subs,CultureInfo.InvariantCulture);
                }
                catch
                {
                    errorFlag = true;
                }
            }
            if (errorFlag)
            {
                Console.Beep();
                Console.WriteLine(ErrorTitle + ": " + ErrorInfo);
            }
            return number;
        }
        /// <summary>
        /// 通过TriggerSetting获取触发字符串
        /// </summary>
        /// <param name="triggerSettingStruct">TriggerSetting</param>
        /// <returns>字符</returns>
        public static string TriggerSettingToCode(TriggerSetting triggerSettingStruct)
        {
            // Writes the setting back in the layout CodeToTriggerSetting reads: the start letter
            // and its numbers, the start capture options, 'T', an optional 'Y' with granularity,
            // the end letter and its numbers, then the stop capture option. Example: start C with
            // timeNum 5 and scale B, capAfter A with afterNum 20, stop C with samplesNum 1000 and
            // no export gives 'C5BA20TC1000'.
            String code = "";
            StringBuilder stringBuilder = new StringBuilder();
            // TS is the caller's object, not a copy: TriggerSetting is a reference type, since
            // CodeToTriggerSetting returns null for it. Writes through TS below therefore change
            // the caller's setting.
            TriggerSetting TS = triggerSettingStruct;

            if (!string.IsNullOrEmpty(TS.start.startType.ToString()))
            {
                // Appending an enum writes its member name, which is the single letter the parser
                // compares against, for example 'C'.
                stringBuilder.Append(TS.start.startType);
                switch (TS.start.startType)
                {
                    case StartType.A:
                        break;
                    case StartType.B:
                        stringBuilder.Append(TS.start.markerNum);
                        break;
                    case StartType.C:
                        {
                            // Writes the count first and then the scale letter, matching the order
                            // in which start type C is parsed. timeNum 5 with scale B gives '5B'.
                            stringBuilder.Append(TS.start.timeNum);
                            stringBuilder.Append(TS.start.timeScale);
                            break;
                        }
                    case StartType.D:
                        {
                            // Field and condition are single letters, and the threshold follows
                            // them directly. Field B, condition A and value 2.5 give 'BA2.5'. The
                            // parser reads only an unsigned threshold, so a negative value written
                            // here would not parse back.
                            stringBuilder.Append(TS.start.field);
                            stringBuilder.Append(TS.start.condition);
                            // The threshold is written as the parser reads it: invariant culture,
                            // no exponent.
                            stringBuilder.Append(TS.start.value.ToString("0.#########", CultureInfo.InvariantCulture));
                            break;
                        }
                    case StartType.E:
                        break;
                }
                // The parser accepts only one of these two options per start part. A setting meant
                // to round-trip must therefore have at most one of capBefore B and capAfter A.
                if (TS.start.capBefore == CaptureBefore.B)
                {
                    stringBuilder.Append(TS.start.capBefore);
                    stringBuilder.Append(TS.start.beforeNum);
                }
                if (TS.start.capAfter == CaptureAfter.A)
                {
                    stringBuilder.Append(TS.start.capAfter);
                    stringBuilder.Append(TS.start.afterNum);
                }
            }
            // The separator is written unconditionally, because the parser always needs a start
            // part, a 'T' and an end part.
            stringBuilder.Append("T");
            // When export is off, exportGranularity is set back to 1 in the caller's setting as a
            // side effect of building the code.
            if (TS.stop.exportCsv)
            {
                stringBuilder.Append("Y");
                // Granularity 1 is what the parser assumes for a bare 'Y', so only larger values
                // are written, for example 'Y100'. No range check is done here, so a value such as
                // 20 is written as is and is refused when parsed.
                if (TS.stop.exportGranularity > 1)
                    stringBuilder.Append(TS.stop.exportGranularity);
            }
            else
                TS.stop.exportGranularity = 1;
            if (!string.IsNullOrEmpty(TS.stop.endType.ToString()))
            {
                stringBuilder.Append(TS.stop.endType);
                // Each end type writes the values its parser branch requires, in the same order. B
                // writes the marker count, C the sample count, D the time count then the scale
                // letter, and E the field, condition and threshold.
                switch (TS.stop.endType)
                {
                    case EndType.A:
                        break;
                    case EndType.B:
                        {
                            stringBuilder.Append(TS.stop.markerNum);
                            break;
                        }
                    case EndType.C:
                        {
                            stringBuilder.Append(TS.stop.samplesNum);
                            break;
                        }
                    case EndType.D:
                        {
                            stringBuilder.Append(TS.stop.timeNum);
                            stringBuilder.Append(TS.stop.timeScale);
                            break;
                        }
                    case EndType.E:
                        {
                            stringBuilder.Append(TS.stop.field);
                            stringBuilder.Append(TS.stop.condition);
                            // The leading '0' in the format writes 0.5 as '0.5', not '.5'. This
                            // matters because end type E needs a digit as the first threshold
                            // character.
                            stringBuilder.Append(TS.stop.value.ToString("0.#########", CultureInfo.InvariantCulture));
                            break;
                        }
                }
                // The stop side has only the after-capture option. Its count follows the 'A'
                // directly, which getStopCaptureInform and the exact-length check of end type E
                // both rely on.
                if (TS.stop.isCaptureAfter == IsCapture.A)
                {
                    stringBuilder.Append(TS.stop.isCaptureAfter);
                    stringBuilder.Append(TS.stop.afterNum);
                }
            }

            code = stringBuilder.ToString();
            return code;
        }
        #region 附加函数
        /// <summary>
        /// Reads or writes the static flag the parser uses. After CodeToTriggerSetting it tells
        /// whether the last code failed. A value set here does not carry into the next parse,
        /// because that method clears the flag on entry.
        /// </summary>
        public static bool FlagError
        {
            get { return errorFlag; }
            set { errorFlag = value; }
        }
        /// <summary>
        /// Describes the start condition of the setting returned by GlobalSetting.GetSettings(),
        /// not of a parse result. The scale, field and condition texts are looked up only for the
        /// types that use them, and the final switch builds the sentence. Example: start D with
        /// field B, condition A and value 5 gives "After Avg Pwr &gt;=5mW".
        /// </summary>
        public static string getStartTypeInfo()
        {
            string result = "";
            string Field = "";
            string conditionText = "";
            string tScale = "";
            string Unit = "";
            GlobalSetting settings = GlobalSetting.GetSettings();
            TriggerSetting triggerSettingStruct = settings.triggerSettingStruct;
            {
                if (triggerSettingStruct.start.startType == StartType.C)
                {
                    switch (triggerSettingStruct.start.timeScale)
                    {
                        case TimeScale.A:
                            tScale = "s";
                            break;
                        case TimeScale.B:
                            tScale = "ms";
                            break;
                    }
                }
                if (triggerSettingStruct.start.startType == StartType.D)
                {
                    switch (triggerSettingStruct.start.field)
                    {
                        case CaptureField.A:
                            Field = "Min Pwr";
                            Unit = "mW";
                            break;
                        case CaptureField.B:
                            Field = "Avg Pwr";
                            Unit = "mW";
                            break;
                        case CaptureField.C:
                            Field = "Max Pwr";
                            Unit = "mW";
                            break;
                        case CaptureField.D:
                            Field = "Min Curr";
                            Unit = "mA";
                            break;
                        case CaptureField.E:
                            Field = "Avg Curr";
                            Unit = "mA";
                            break;
                        case CaptureField.F:
                            Field = "Max Curr";
                            Unit = "mA";
                            break;
                        case CaptureField.G:
                            Field = "Min Vout";
                            Unit = "V";
                            break;
                        case CaptureField.H:
                            Field = "Avg Vout";
                            Unit = "V";
                            break;
                        case CaptureField.I:
                            Field = "Max Vout";
                            Unit = "V";
                            break;
                    }
                    switch (triggerSettingStruct.start.condition)
                    {
                        case Condition.A:
                            conditionText = ">=";
                            break;
                        case Condition.B:
                            conditionText = "<=";
                            break;
                        case Condition.C:
                            conditionText = "Rises >";
                            break;
                        case Condition.D:
                            conditionText = "Falls <";
                            break;
                    }
                }
                switch (triggerSettingStruct.start.startType)
                {
                    case StartType.A:
                        result = "Manual";
                        break;
                    case StartType.B:
                        result = "After " + triggerSettingStruct.start.markerNum + " Markers";
                        break;
                    case StartType.C:
                        result = "After " + triggerSettingStruct.start.timeNum + " " + tScale;
                        break;
                    case StartType.D:
                        // The value is appended with the current culture's float formatting, so
                        // its decimal separator can differ from the '.' used in codes. No space is
                        // placed between the condition text and the value here.
                        result = "After " + Field + " " + conditionText + triggerSettingStruct.start.value + Unit;
                        break;
                    case StartType.E:
                        result = "Never(Free Running)";
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Describes the start capture option of the stored setting. If both modes are set, the
        /// after-delay sentence replaces the before-capture one. With neither set, the result is
        /// empty. Example: capBefore B with beforeNum 200 gives "Capture 200 samples before
        /// trigger".
        /// </summary>
        public static string getStartAddInfo()
        {
            string result = "";
            GlobalSetting settings = GlobalSetting.GetSettings();
            TriggerSetting triggerSettingStruct = settings.triggerSettingStruct;
            if (triggerSettingStruct.start.capBefore == CaptureBefore.B)
            {
                result = "Capture " + triggerSettingStruct.start.beforeNum + " samples before trigger";
            }
            if (triggerSettingStruct.start.capAfter == CaptureAfter.A)
            {
                result = "Delay capture " + triggerSettingStruct.start.afterNum + " samples after trigger";
            }
            return result;
        }
        /// <summary>
        /// Counterpart of getStartTypeInfo for the stop side, which adds the sample-count type C.
        /// Example: end D with timeNum 30 and scale B gives "After 30 ms", and end C with
        /// samplesNum 500 gives "After 500 Samples".
        /// </summary>
        public static string getEndTypeInfo()
        {
            string result = "";
            string tScale = "";
            string Field = "";
            string conditionText = "";
            string Unit = "";
            GlobalSetting settings = GlobalSetting.GetSettings();
            TriggerSetting triggerSettingStruct = settings.triggerSettingStruct;
            {
                if (triggerSettingStruct.stop.endType == EndType.D)
                {
                    switch (triggerSettingStruct.stop.timeScale)
                    {
                        case TimeScale.A:
                            tScale = "s";
                            break;
                        case TimeScale.B:
                            tScale = "ms";
                            break;
                    }
                }
                if (triggerSettingStruct.stop.endType == EndType.E)
                {
                    switch (triggerSettingStruct.stop.field)
                    {
                        case CaptureField.A:
                            Field = "Min Pwr";
                            Unit = "mW";
                            break;
                        case CaptureField.B:
                            Field = "Avg Pwr";
                            Unit = "mW";
                            break;
                        case CaptureField.C:
                            Field = "Max Pwr";
                            Unit = "mW";
                            break;
                        case CaptureField.D:
                            Field = "Min Curr";
                            Unit = "mA";
                            break;
                        case CaptureField.E:
                            Field = "Avg Curr";
                            Unit = "mA";
                            break;
                        case CaptureField.F:
                            Field = "Max Curr";
                            Unit = "mA";
                            break;
                        case CaptureField.G:
                            Field = "Min Vout";
                            Unit = "V";
                            break;
                        case CaptureField.H:
                            Field = "Avg Vout";
                            Unit = "V";
                            break;
                        case CaptureField.I:
                            Field = "Max Vout";
                            Unit = "V";
                            break;
                    }
                    switch (triggerSettingStruct.stop.condition)
                    {
                        case Condition.A:
                            conditionText = ">=";
                            break;
                        case Condition.B:
                            conditionText = "<=";
                            break;
                        case Condition.C:
                            conditionText = "Rises >";
                            break;
                        case Condition.D:
                            conditionText = "Falls <";
                            break;
                    }
                }
                switch (triggerSettingStruct.stop.endType)
                {
                    case EndType.A:
                        result = "Manual";
                        break;
                    case EndType.B:
                        result = "After " + triggerSettingStruct.stop.markerNum + " Markers";
                        break;
                    case EndType.C:
                        result = "After " + triggerSettingStruct.stop.samplesNum + " Samples";
                        break;
                    case EndType.D:
                        result = "After " + triggerSettingStruct.stop.timeNum + " " + tScale;
                        break;
                    case EndType.E:
                        // Unlike the start text, a space separates the condition and the value.
                        // Field G, condition B and value 3.3 give "After Min Vout <= 3.3V", with
                        // the value formatted in the current culture.
                        result = "After " + Field + " " + conditionText + " " + triggerSettingStruct.stop.value + Unit;
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the stop capture sentence for the stored setting, or an empty string when
        /// isCaptureAfter is not A. Example: afterNum 50 gives "Capture 50 samples after trigger".
        /// </summary>
        public static string getEndAddInfo()
        {
            string result = "";
            GlobalSetting settings = GlobalSetting.GetSettings();
            TriggerSetting triggerSettingStruct = settings.triggerSettingStruct;
            if (triggerSettingStruct.stop.isCaptureAfter == IsCapture.A)
            {
                result = "Capture " + triggerSettingStruct.stop.afterNum + " samples after trigger";
            }
            return result;
        }
        #endregion
    }
}
