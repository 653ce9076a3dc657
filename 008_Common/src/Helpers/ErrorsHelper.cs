/*
 * Decides whether an exception means a lost connection by walking to the innermost inner exception
 * and reading its codes. On Unix, DetectConnectionLostException tests the innermost HResult
 * directly. Elsewhere it reads a NativeErrorCode property by reflection and, when that yields 0,
 * falls back to the low 16 bits of the innermost HResult. No state is shared between the methods.
 */
using System;

namespace Common.Helpers
{
    public static class ErrorsHelper
    {
        /// <summary>
        /// Only the innermost exception is examined, and only when e has an inner exception;
        /// otherwise the result is 0. If that exception has no NativeErrorCode property, or the
        /// property is not an int, the resulting exception is swallowed and 0 is returned.
        /// </summary>
        public static int GetNativeErrorCode(this Exception e)
        {
            int errorCode = 0;
            Exception exceptionFromWhichToGetErrorCode = null;

            if (e?.InnerException != null)
            {
                bool goToNextInnerException = true;

                do
                {
                    try
                    {
                        // GetBaseException already returns the innermost exception, so the loop
                        // normally ends after one pass.
                        exceptionFromWhichToGetErrorCode = e.GetBaseException();
                        e = exceptionFromWhichToGetErrorCode;

                        if (exceptionFromWhichToGetErrorCode.InnerException == null)
                        {
                            goToNextInnerException = false;
                        }

                        errorCode = (int)exceptionFromWhichToGetErrorCode.GetType().GetProperty("NativeErrorCode").GetValue(exceptionFromWhichToGetErrorCode);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                } while (goToNextInnerException);
            }

            return errorCode;
        }


        /// <summary>
        /// https://stackoverflow.com/questions/4007132/what-do-sockectexception-error-codes-mean
        /// </summary>
        public static bool DetectConnectionLostException(this Exception e)
        {
            /*
             *  https://github.com/aspnet/AspNetCore/issues/1205
             * https://stackoverflow.com/questions/7037540/how-do-i-handle-an-unixsocketexception
                case 6: // No such device or address
                case 7: // Argument list too long
             */

            // Mono
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Exception innerMost = GetInnerMostExceptionOrSelf(e);
                return innerMost.HResult == 6 || innerMost.HResult == 7;
            }

            // Any non-zero native code is judged only against the fixed list below. The HResult
            // path is used only when the native code is 0.
            int nativeErrorCode = GetNativeErrorCode(e);

            // In case native code can't be retrieved, then try to detect by HResult
            if (nativeErrorCode == 0)
            {
                return DetectConnectionLostExceptionByHResult(e);
            }

            switch (nativeErrorCode)
            {
                case 12007:
                case 12030:
                case 12002:
                case 12152:
                case 12175:
                case 12029:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the innermost exception, or e itself when there is no inner one, including a
        /// null e.
        /// </summary>
        public static Exception GetInnerMostExceptionOrSelf(this Exception e)
        {
            Exception exceptionFromWhichToGetErrorCode = null;

            if (e?.InnerException != null)
            {
                bool goToNextInnerException = true;

                do
                {
                    try
                    {
                        exceptionFromWhichToGetErrorCode = e.GetBaseException();
                        e = exceptionFromWhichToGetErrorCode;

                        if (exceptionFromWhichToGetErrorCode.InnerException == null)
                        {
                            goToNextInnerException = false;
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                } while (goToNextInnerException);
            }

            return exceptionFromWhichToGetErrorCode ?? e;
        }

        public static int GetExceptionHResult32BitInteger(Exception e)
        {
            Exception innerMostException = GetInnerMostExceptionOrSelf(e);

            // Masking keeps only the low 16 bits. For example, an HResult of 0x80070036 becomes
            // 0x36.
            return innerMostException.HResult & 0xFFFF;
        }

        public static bool DetectConnectionLostExceptionByHResult(Exception e)
        {
            int innerMostExceptionHResult32Bit = GetExceptionHResult32BitInteger(e);

            switch (innerMostExceptionHResult32Bit)
            {
                case 0x35: // (53) NAME_NOT_FOUND
                case 0x36: // (54) CONNECTION_RESET
                    return true;
                default:
                    return false;
            }
        }
    }
}
