/*
 * xUnit tests that call the ftcoreimc functions on a controller reached as COM1, and once as
 * localhost:502, and assert return codes and the values read back. Every test takes a fresh handle
 * from Open, which also sets axis 1 velocity to 1000. Many calls' return codes are not checked,
 * and the asserts look only at the values read afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static ftcoreimccs.ftcoreimc;

public class FtcoreimcTests
{
    // ftcoreimc.dll lies in x64/ of the program folder, run from another folder.
    static FtcoreimcTests() => System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetTempPath());

    /// <summary>
    /// Both the serial open and the velocity write are asserted, so an unreachable controller fails
    /// the test here rather than at a later call.
    /// </summary>
    static UInt64 Open()
    {
        Assert.Equal(FT_SUCESS, fti_open_com("COM1", 115200, FT_FALSE, out UInt64 handle));
        Assert.Equal(FT_SUCESS, fti_set_vel(handle, "1", 1000));
        return handle;
    }

    [Fact]
    public void VersionOpenAndClose()
    {
        Assert.False(string.IsNullOrEmpty(Marshal.PtrToStringAnsi(fti_getsdkversion())));
        var handle = Open();
        Assert.Equal(FT_SUCESS, fti_close(handle));
        // A closed handle must be rejected with FT_ERR_INVALID_HANDLE, and the same variable is
        // then reused for the TCP handle.
        Assert.Equal(FT_ERR_INVALID_HANDLE, fti_single_getpos(handle, "1", out float pos));
        Assert.Equal(FT_SUCESS, fti_open_tcp("localhost", 502, FT_FALSE, out handle));
        Assert.Equal(FT_SUCESS, fti_single_getpos(handle, "1", out pos));
    }

    [Fact]
    public void AddressModelAndParameters()
    {
        var handle = Open();
        // After changing the address to 7, the old axis name "1" is expected to be invalid, so
        // every later call in this test uses "7".
        Assert.Equal(FT_SUCESS, fti_change_addr(handle, "1", 7));
        Assert.Equal(FT_ERR_INVALID_AXIS, fti_get_accel(handle, "1", out UInt16 accel));
        var model = new StringBuilder(32);
        Assert.Equal(FT_SUCESS, fti_get_motor_model(handle, "7", model));
        Assert.NotEqual("", model.ToString());
        // These setters' results are ignored, and the single tuple assert below checks that each
        // written value reads back unchanged.
        fti_set_accel(handle, "7", 300);
        fti_set_decel(handle, "7", 400);
        fti_set_div(handle, "7", 3200);
        fti_set_pitch(handle, "7", 2.5f);
        fti_set_vel(handle, "7", 50);
        fti_get_accel(handle, "7", out accel);
        fti_get_decel(handle, "7", out UInt16 decel);
        fti_get_div(handle, "7", out int div);
        fti_get_pitch(handle, "7", out float pitch);
        fti_get_vel(handle, "7", out float vel);
        Assert.Equal((300, 400, 3200, 2.5f, 50f), (accel, decel, div, pitch, vel));
        Assert.Equal(FT_SUCESS, fti_save_params_permanently(handle, "7"));
    }

    [Fact]
    public void MovesHomeZeroAndJog()
    {
        var handle = Open();
        float pos;
        fti_single_move(handle, "1", 5);
        WaitUntilStop(handle, "1", 1000);
        fti_single_move(handle, "1", 5);
        WaitUntilStop(handle, "1", 1000);
        fti_single_getpos(handle, "1", out pos);
        // Two relative moves of 5 add up to 10. Zero then resets the reading to 0, and moveabs to
        // 3 must land at 3, not at 3 plus the old position.
        Assert.Equal(10, pos);
        fti_single_zero(handle, "1");
        fti_single_getpos(handle, "1", out pos);
        Assert.Equal(0, pos);
        fti_single_moveabs(handle, "1", 3);
        WaitUntilStop(handle, "1", 1000);
        fti_single_getpos(handle, "1", out pos);
        Assert.Equal(3, pos);
        fti_single_home(handle, "1");
        WaitUntilStop(handle, "1", 1000);
        fti_single_getpos(handle, "1", out pos);
        Assert.Equal(0, pos);
        // A jog runs on until stopped: after 50 ms left it must be below 0, and after jogging
        // right, stopping and waiting 20 ms, the reading must not change.
        fti_single_jogleft(handle, "1");
        System.Threading.Thread.Sleep(50);
        fti_single_getpos(handle, "1", out float left);
        Assert.True(left < 0);
        fti_single_jogright(handle, "1");
        System.Threading.Thread.Sleep(50);
        Assert.Equal(FT_SUCESS, fti_single_stop(handle, "1"));
        fti_single_getpos(handle, "1", out float stopped);
        System.Threading.Thread.Sleep(20);
        fti_single_getpos(handle, "1", out pos);
        Assert.True(stopped > left);
        Assert.Equal(stopped, pos);
    }

    [Fact]
    public void SoftLimitsStatusAndEnable()
    {
        var handle = Open();
        fti_set_sw_p1(handle, "1", -2);
        fti_set_sw_p2(handle, "1", 100);
        fti_get_sw_p1(handle, "1", out float p1);
        fti_get_sw_p2(handle, "1", out float p2);
        Assert.Equal((-2f, 100f), (p1, p2));
        // The running flag is decoded from the status word read right after the jog starts. The
        // jog must then end within 1000 ms with only limits[1], the positive flag, set.
        fti_single_jogright(handle, "1");
        fti_single_getstatus(handle, "1", out UInt32 status);
        fti_single_isrunning(status, out byte running);
        Assert.Equal(FT_TRUE, running);
        Assert.Equal(FT_SUCESS, WaitUntilStop(handle, "1", 1000));
        fti_single_getstatus(handle, "1", out status);
        var limits = new byte[2];
        fti_single_getlimits(status, limits);
        Assert.Equal(new byte[] { FT_FALSE, FT_TRUE }, limits);
        fti_single_setenabled(handle, "1", FT_FALSE);
        // A move on a disabled axis must return FT_ERR_BASE, and re-enabling the axis makes the
        // same move succeed.
        Assert.Equal(FT_ERR_BASE, fti_single_move(handle, "1", -1));
        fti_single_setenabled(handle, "1", FT_TRUE);
        Assert.Equal(FT_SUCESS, fti_single_move(handle, "1", -1));
    }

    [Fact]
    public void Registers()
    {
        var handle = Open();
        fti_set_uint16(handle, "2", 10, 0xBEEF);
        fti_get_uint16(handle, "2", 10, out UInt16 word);
        Assert.Equal(0xBEEF, word);
        // The 32-bit write at 20 is expected to put its low half, 0x5678, in register 21.
        fti_set_uint32(handle, "2", 20, 0x12345678);
        fti_get_uint32(handle, "2", 20, out UInt32 value);
        fti_get_uint16(handle, "2", 21, out word);
        Assert.Equal((0x12345678u, (UInt16)0x5678), (value, word));
        // Writing at register 255 must be rejected with FT_ERR_MODBUS_EMBBADDATA.
        Assert.Equal(FT_ERR_MODBUS_EMBBADDATA, fti_set_uint32(handle, "2", 255, 1));
    }

    [Fact]
    public void WaitUntilStopRules()
    {
        var handle = Open();
        fti_single_move(handle, "1", 100);
        // A 20 ms wait on a 100-unit move must return 32906, not FT_SUCESS. A second wait of 1000
        // ms then succeeds, and the unknown axis "9" gives FT_ERR_INVALID_AXIS.
        Assert.Equal(32906, WaitUntilStop(handle, "1", 20));
        Assert.Equal(FT_SUCESS, WaitUntilStop(handle, "1", 1000));
        Assert.Equal(FT_ERR_INVALID_AXIS, WaitUntilStop(handle, "9", 1000));
    }
}
