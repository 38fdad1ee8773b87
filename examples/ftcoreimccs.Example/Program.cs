/*
 * Opens a motion controller over TCP or serial, reads the motor model, moves one axis by the given
 * distance, then prints its position and limit flags before closing. Each call goes through Check,
 * which exits with status 1 on the first result that is not FT_SUCESS, so each step runs only
 * after the earlier ones succeed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using static ftcoreimccs.ftcoreimc;

// Usage: PORT AXIS DISTANCE, where PORT is a serial port name or HOST:PORT.
string port = args[0], axis = args[1];
UInt64 handle;

void Check(string call, int ret)
{
    if (ret == FT_SUCESS) return;
    Console.WriteLine($"{call}: {ret}");
    Environment.Exit(1);
}

Console.WriteLine($"SDK version: {Marshal.PtrToStringAnsi(fti_getsdkversion())}");
// Split gives two parts only when there is exactly one colon, so "host:502" opens TCP port 502 on
// host, while a name with no colon or with several colons goes to the serial branch.
var host = port.Split(':');
if (host.Length == 2) Check("fti_open_tcp", fti_open_tcp(host[0], int.Parse(host[1]), FT_FALSE, out handle));
else Check("fti_open_com", fti_open_com(port, 115200, FT_FALSE, out handle));

var model = new StringBuilder(32);
Check("fti_get_motor_model", fti_get_motor_model(handle, axis, model));
Console.WriteLine($"Motor model: {model}");
Check("fti_set_vel", fti_set_vel(handle, axis, 20));
Check("fti_single_move", fti_single_move(handle, axis, float.Parse(args[2])));
Check("WaitUntilStop", WaitUntilStop(handle, axis, 60000));
Check("fti_single_getpos", fti_single_getpos(handle, axis, out float pos));
Check("fti_single_getstatus", fti_single_getstatus(handle, axis, out UInt32 status));
var limits = new byte[2];
Check("fti_single_getlimits", fti_single_getlimits(status, limits));
Console.WriteLine($"Position: {pos}, negative limit: {limits[0]}, positive limit: {limits[1]}");
Check("fti_close", fti_close(handle));
