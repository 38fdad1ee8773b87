/*
 * Exposes the native ftcoreimc.dll motion-controller API to .NET through P/Invoke declarations,
 * plus one polling helper. A static constructor loads the DLL ahead of time from the program
 * directory or an architecture subfolder, so that later DllImport calls resolve to the module
 * already loaded. Callers open a serial or TCP connection to get a UInt64 handle. They pass that
 * handle and an axis string to the per-axis calls, and release it with fti_close. Most imports
 * return an int status where FT_SUCESS (0) means success, and they hand results back through out
 * parameters, a StringBuilder or a byte array.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace ftcoreimccs
{
    /*** Contains Imported Functions from ftcoreimc.dll ***/
    public static class ftcoreimc
    {

        /// <summary>
        /// Byte booleans used across the native boundary, for example limit_isnegative, the
        /// fti_single_setenabled value and the fti_single_isrunning result.
        /// </summary>
        public const byte FT_TRUE = 1;
        public const byte FT_FALSE = 0;
        public const int FT_SUCESS = 0;
        public const int FT_ERR_MODBUS_EMBBADDATA = 112345691;
        /// <summary>
        /// FT_ERR_MODBUS_EMBBADDATA lies outside the range that starts at FT_ERR_BASE.
        /// </summary>
        public const int FT_ERR_BASE = 32768;// 0x00008000
        public const int FT_ERR_INVALID_HANDLE = 32769;//0x00008001
        public const int FT_ERR_INVALID_FEATURE = 32770; //0x00008002
        public const int FT_ERR_NOTIMPLEMENTED = 32771;
        public const int FT_ERR_INVALID_AXIS = 32772;

        public const byte FT_IO_LOW = 0;
        public const byte FT_IO_HIGH = 1;

        /// <summary>
        /// One name shared by every DllImport attribute and by the preload probe, so both always
        /// refer to the same file.
        /// </summary>
        private const string ftcoreimc_dll = "ftcoreimc.dll";


        /// <summary>
        /// Used only by the static constructor; the returned module handle is discarded, because
        /// the call only needs to get the DLL mapped into the process.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibraryA")]
        static extern IntPtr LoadLibraryA([MarshalAs(UnmanagedType.LPStr)] string fileName);

        /// <summary>
        /// The runtime runs this before any member of the class is first used, and so before the
        /// first native call. It probes the program directory, then x64 or x86, then lib\x64 or
        /// lib\x86.
        /// </summary>
        static ftcoreimc()
        {
            var programDir = System.AppContext.BaseDirectory;
            // When the DLL sits beside the executable nothing is preloaded, and the default DLL
            // search finds it on its own.
            if (!System.IO.File.Exists(System.IO.Path.Combine(programDir, ftcoreimc_dll))) //not found in program dir
            {
                // The folder follows the process bitness: a 64-bit process gives
                // x64\ftcoreimc.dll, relative to programDir.
                var fileName = System.IO.Path.Combine((System.Environment.Is64BitProcess ? "x64" : "x86"), ftcoreimc_dll);
                if (!System.IO.File.Exists(System.IO.Path.Combine(programDir, fileName)))
                {
                    //try lib\x64 or lib\x86
                    fileName = System.IO.Path.Combine("lib", fileName);
                    if (!System.IO.File.Exists(System.IO.Path.Combine(programDir, fileName)))
                    {
                        // With no copy found the constructor returns quietly, and a missing DLL
                        // shows up as a DllNotFoundException on the first native call.
                        return;
                    }
                }
                // fileName is still relative here, so it is joined with programDir to load the
                // exact subfolder copy that matched.
                LoadLibraryA(System.IO.Path.Combine(programDir, fileName));
            }
        }

        /// <summary>
        /// Returns a raw native pointer rather than a managed string, so the caller must convert
        /// it; the marshaller does not free it.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr fti_getsdkversion();

        /// <summary>
        /// limit_isnegative takes FT_TRUE or FT_FALSE. Check the returned status before using
        /// handle.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_open_com(
            string port,
            int baud,
            byte limit_isnegative,
            out UInt64 handle
            );

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_open_tcp(
            string ip,
            int port,
            byte limit_isnegative,
            out UInt64 handle
            );


        /// <summary>
        /// After this call the handle should no longer be passed to any other function.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_close
                (UInt64 handle);



        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_change_addr
                (
                UInt64 handle,
                string axis,
                UInt16 value);

        /// <summary>
        /// The caller must create the StringBuilder with enough capacity for the native side to
        /// write the model text into it.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_motor_model
                (
                UInt64 handle,
                string axis,
                StringBuilder value);




        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_save_params_permanently(UInt64 handle, string axis);


        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_accel(UInt64 handle, string axis, UInt16 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_accel(UInt64 handle, string axis, out UInt16 value);


        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_decel(UInt64 handle, string axis, UInt16 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_decel(UInt64 handle, string axis, out UInt16 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_div(UInt64 handle, string axis, Int32 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_div(UInt64 handle, string axis, out Int32 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_pitch(UInt64 handle, string axis, float value);
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_pitch(UInt64 handle, string axis, out float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_vel(UInt64 handle, string axis, float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_vel(UInt64 handle, string axis, out float value);



        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_stop(UInt64 handle, string axis);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_zero(UInt64 handle, string axis);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_home(UInt64 handle, string axis);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_move(UInt64 handle, string axis, float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_moveabs(UInt64 handle, string axis, float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_jogleft(UInt64 handle, string axis);


        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_jogright(UInt64 handle, string axis);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_getpos(UInt64 handle, string axis, out float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_getstatus(UInt64 handle, string axis, out UInt32 value);

        /// <summary>
        /// This call and fti_single_getlimits decode a status word locally with no handle, so
        /// fti_single_getstatus has to run first to obtain that word.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_isrunning(UInt32 status, out byte value);

        /// <summary>
        /// The caller allocates the array and the native side fills it.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_getlimits(UInt32 status, byte[] value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_sw_p1(UInt64 handle, string axis, float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_sw_p1(UInt64 handle, string axis, out float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_sw_p2(UInt64 handle, string axis, float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_sw_p2(UInt64 handle, string axis, out float value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_single_setenabled(UInt64 handle, string axis, byte value);

        /// <summary>
        /// Raw register access by reg_addr; the uint32 and uint16 variants differ only in the width
        /// of the value transferred.
        /// </summary>
        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_uint32(UInt64 handle, string axis, int reg_addr, UInt32 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_uint32(UInt64 handle, string axis, int reg_addr, out UInt32 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_set_uint16(UInt64 handle, string axis, int reg_addr, UInt16 value);

        [DllImport(ftcoreimc_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int fti_get_uint16(UInt64 handle, string axis, int reg_addr, out UInt16 value);


        /* High level helpers */
        /// <summary>
        /// Wait util stopped. if timeout, return the operation timeout error code (32906)
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="axis"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static int WaitUntilStop(
    UInt64 handle,
    string axis,
    int timeout
                               )
        {

            int ret;
            // UtcNow keeps the elapsed time free of local clock shifts such as daylight-saving
            // changes.
            var start = DateTime.UtcNow;
            uint status;
            byte value;

            do
            {
                // The sleep comes before each poll, so even an axis that has already stopped costs
                // at least 10 ms. With timeout 1000 the loop makes roughly 100 polls at most.
                System.Threading.Thread.Sleep(10);
                // timeout is in milliseconds and is checked before each status read. A timeout of
                // 0 or less returns 32906 after the first sleep, without reading the status at
                // all.
                if ((DateTime.UtcNow.Subtract(start)).TotalMilliseconds > timeout)
                {
                    return 32906;
                }
                ret = fti_single_getstatus(handle, axis, out status);
                // A native failure ends the wait at once, and its code is passed through
                // unchanged.
                if (ret != FT_SUCESS) return ret;
                // Both calls must succeed before value is tested, because the loop condition reads
                // the value this call writes.
                ret = fti_single_isrunning(status, out value);
                if (ret != FT_SUCESS) return ret;

            } while (value != FT_FALSE);

            return FT_SUCESS;
        }



    }
}
