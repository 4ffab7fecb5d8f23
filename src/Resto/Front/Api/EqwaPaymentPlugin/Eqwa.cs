/*
 * Wraps the native terminal library in four operations that share one sequence. Each one builds a
 * request of key=value lines joined by CRLF from its arguments and the shared settings, logs it
 * with the token masked, and passes it to TRPOSX_Proc. It then allocates unmanaged buffers of the
 * sizes Proc reports, fills them with TRPOSX_GetRsp, copies out the response and receipt, and
 * returns GetRsp's status. TRPOSX_Init is called by the plugin constructor, not here.
 */
namespace Resto.Front.Api.EqwaPaymentPlugin
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class Eqwa
    {
        [DllImport("library\\asapecr.dll")]
        public static extern int TRPOSX_Init(string text);

        [DllImport("library\\asapecr.dll")]
        public static extern int TRPOSX_Proc(string text, out int response_len, out int receipt_len);

        /// <summary>
        /// Its return value is what every operation below returns, and the callers treat only 0 as
        /// success.
        /// </summary>
        [DllImport("library\\asapecr.dll")]
        public static extern int TRPOSX_GetRsp(IntPtr response, IntPtr receipt);

        /// <summary>
        /// Masks the configured token before a request is logged. The empty check matters because
        /// string.Replace throws on an empty search string, so with no token set the request is
        /// logged unchanged.
        /// </summary>
        private static string HideToken(string request)
        {
            var token = Properties.Settings.Default.token;
            return string.IsNullOrEmpty(token) ? request : request.Replace(token, "***");
        }

        public static int Pay(DateTime openTime, int cheque, decimal sum, out string response_string, out string receipt_string)
        {
            // Amounts go out in minor units: (int)(sum * 100) turns 12.50 into 1250 and truncates
            // 12.345 to 1234. A decimal-to-int cast throws OverflowException above int range.
            // ECRReceiptNumber is the open date as ddMMyyyy with the cheque number appended
            // directly, so cheque 17 gives eight date digits followed by 17.
            string reqStr = $"ECRReceiptNumber={openTime:ddMMyyyy}{cheque}\r\nCurrency={Properties.Settings.Default.currency}\r\nTransactionAmount={(int)(sum * 100)}\r\nECRnumber={cheque}\r\nToken={Properties.Settings.Default.token}\r\nMerchantNo={Properties.Settings.Default.merchant}\r\nMessageID=PUR";

            PluginContext.Log.Info(HideToken(reqStr));

            int response_len;
            int receipt_len;
            // TRPOSX_GetRsp has to follow this call, since the sizes reported here decide how
            // large its buffers are.
            TRPOSX_Proc(reqStr, out response_len, out receipt_len);

            // Buffers are sized from the lengths TRPOSX_Proc reported and freed once their text is
            // read.
            IntPtr respond = Marshal.AllocHGlobal(response_len);
            IntPtr receipt = Marshal.AllocHGlobal(receipt_len);

            int result = TRPOSX_GetRsp(respond, receipt);

            response_string = Marshal.PtrToStringAnsi(respond);
            string receiptAnsi = Marshal.PtrToStringAnsi(receipt);
            Marshal.FreeHGlobal(respond);
            Marshal.FreeHGlobal(receipt);

            // The receipt, read as ANSI text, is turned back into code page 1251 bytes, and those
            // bytes are decoded as UTF-8. When the system ANSI page is 1251, this recovers text
            // the library wrote as UTF-8.
            receipt_string = Encoding.UTF8.GetString(Encoding.GetEncoding(1251).GetBytes(receiptAnsi));

            PluginContext.Log.Info($"Response: {response_string}");
            PluginContext.Log.Info($"Receipt: {receipt_string}");

            return result;
        }

        internal static int Return(DateTime? openTime, string cheque, string rrn, decimal sum, out string response_string, out string receipt_string)
        {
            // Return sends the rrn as both ECRReceiptNumber and ECRnumber with MessageID REF. The
            // rrn must not be null, because rrn.ToString() throws for it and callers then catch
            // that as a general failure.
            string reqStr = $"ECRReceiptNumber={rrn}\r\nCurrency={Properties.Settings.Default.currency}\r\nTransactionAmount={(int)(sum * 100)}\r\nECRnumber={rrn.ToString()}\r\nToken={Properties.Settings.Default.token}\r\nMerchantNo={Properties.Settings.Default.merchant}\r\nMessageID=REF";

            PluginContext.Log.Info(HideToken(reqStr));

            int response_len;
            int receipt_len;
            TRPOSX_Proc(reqStr, out response_len, out receipt_len);

            IntPtr respond = Marshal.AllocHGlobal(response_len);
            IntPtr receipt = Marshal.AllocHGlobal(receipt_len);

            int result = TRPOSX_GetRsp(respond, receipt);

            string receiptAnsi = Marshal.PtrToStringAnsi(receipt);

            response_string = Marshal.PtrToStringAnsi(respond);
            Marshal.FreeHGlobal(respond);
            Marshal.FreeHGlobal(receipt);
            receipt_string = Encoding.UTF8.GetString(Encoding.GetEncoding(1251).GetBytes(receiptAnsi));

            PluginContext.Log.Info($"Response: {response_string}");
            PluginContext.Log.Info($"Receipt: {receipt_string}");

            return result;
        }

        internal static int Void(DateTime? openTime, string cheque, string rrn, decimal sum, out string response_string, out string receipt_string)
        {
            // Same layout as Return except for MessageID VOI; EqwaPaymentProcessor tries this
            // first and falls back to Return.
            string reqStr = $"ECRReceiptNumber={rrn}\r\nCurrency={Properties.Settings.Default.currency}\r\nTransactionAmount={(int)(sum * 100)}\r\nECRnumber={rrn.ToString()}\r\nToken={Properties.Settings.Default.token}\r\nMerchantNo={Properties.Settings.Default.merchant}\r\nMessageID=VOI";

            PluginContext.Log.Info(HideToken(reqStr));

            int response_len;
            int receipt_len;
            TRPOSX_Proc(reqStr, out response_len, out receipt_len);

            IntPtr respond = Marshal.AllocHGlobal(response_len);
            IntPtr receipt = Marshal.AllocHGlobal(receipt_len);

            int result = TRPOSX_GetRsp(respond, receipt);

            string receiptAnsi = Marshal.PtrToStringAnsi(receipt);

            response_string = Marshal.PtrToStringAnsi(respond);
            Marshal.FreeHGlobal(respond);
            Marshal.FreeHGlobal(receipt);
            receipt_string = Encoding.UTF8.GetString(Encoding.GetEncoding(1251).GetBytes(receiptAnsi));

            PluginContext.Log.Info($"Response: {response_string}");
            PluginContext.Log.Info($"Receipt: {receipt_string}");

            return result;
        }

        internal static int CloseSession(out string response_string, out string receipt_string)
        {
            // The settlement request carries no amount or receipt fields, only the token, the
            // merchant number and MessageID STL.
            string reqStr = $"Token={Properties.Settings.Default.token}\r\nMerchantNo={Properties.Settings.Default.merchant}\r\nMessageID=STL";

            PluginContext.Log.Info(HideToken(reqStr));

            int response_len;
            int receipt_len;
            TRPOSX_Proc(reqStr, out response_len, out receipt_len);

            IntPtr respond = Marshal.AllocHGlobal(response_len);
            IntPtr receipt = Marshal.AllocHGlobal(receipt_len);

            int result = TRPOSX_GetRsp(respond, receipt);

            response_string = Marshal.PtrToStringAnsi(respond);

            string receiptAnsi = Marshal.PtrToStringAnsi(receipt);
            Marshal.FreeHGlobal(respond);
            Marshal.FreeHGlobal(receipt);

            receipt_string = Encoding.UTF8.GetString(Encoding.GetEncoding(1251).GetBytes(receiptAnsi));

            PluginContext.Log.Info($"Response: {response_string}");
            PluginContext.Log.Info($"Receipt: {receipt_string}");

            return result;
        }
    }
}
