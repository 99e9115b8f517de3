/*
 * Reads one JSON request from standard input through the raw Win32 handle, decodes it as strict
 * UTF-8 and deserializes it into T. Each of the three steps runs inside progress.Measure, so
 * progress output shows where a bad request failed. Input is capped at 131072 bytes and, in framed
 * mode, ends at the first newline.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

public static class ArkTunNativeInput {
    private const int StandardInputHandle = -10;
    private const int MaximumInputBytes = 131072;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int identifier);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(
        IntPtr handle,
        [Out] byte[] buffer,
        uint count,
        out uint read,
        IntPtr overlapped);

    /// <summary>
    /// Bounded mode reads one byte per call, so it stops at the first newline without consuming
    /// later input and drops the newline itself. Otherwise it reads 4096-byte chunks until end of
    /// input.
    /// </summary>
    private static byte[] ReadBytes(bool boundedFrame) {
        IntPtr handle = GetStdHandle(StandardInputHandle);
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) {
            throw new IOException("TUN_NATIVE_INPUT_HANDLE_INVALID");
        }
        byte[] buffer = new byte[boundedFrame ? 1 : 4096];
        using (MemoryStream stream = new MemoryStream()) {
            while (true) {
                uint read;
                if (!ReadFile(handle, buffer, (uint)buffer.Length, out read, IntPtr.Zero)) {
                    int error = Marshal.GetLastWin32Error();
                    // These two error codes end the read the same way as end of input instead of
                    // failing.
                    if (error == 109 || error == 38) {
                        break;
                    }
                    throw new Win32Exception(error);
                }
                if (read == 0 || (boundedFrame && buffer[0] == 0x0a)) {
                    break;
                }
                // Counts the bytes already stored plus this chunk, so 131000 stored bytes followed
                // by a 4096-byte read throws before anything is written.
                if (read > (uint)buffer.Length ||
                    stream.Length + read > MaximumInputBytes) {
                    throw new IOException("TUN_NATIVE_INPUT_LIMIT");
                }
                stream.Write(buffer, 0, (int)read);
            }
            return stream.ToArray();
        }
    }

    public static T ReadRequest<T>(
        bool boundedFrame,
        JavaScriptSerializer json,
        ArkTunNativeProgress progress) where T : class {
        byte[] bytes = progress.Measure("inputRead", () => ReadBytes(boundedFrame));
        string text = progress.Measure("inputDecode", () => {
            string decoded;
            try {
                // Invalid UTF-8 throws here and is turned into a stable error code.
                decoded = new UTF8Encoding(false, true).GetString(bytes);
            } catch (DecoderFallbackException) {
                throw new IOException("TUN_NATIVE_INPUT_ENCODING_INVALID");
            }
            if (decoded.Length > 0 && decoded[0] == '\uFEFF') {
                decoded = decoded.Substring(1);
            }
            if (decoded.Length > MaximumInputBytes) {
                throw new IOException("TUN_NATIVE_INPUT_LIMIT");
            }
            return decoded;
        });
        return progress.Measure("inputParse", () => {
            if (string.IsNullOrWhiteSpace(text)) {
                throw new IOException("TUN_NATIVE_INPUT_EMPTY");
            }
            // A JSON null yields null and is rejected below, just as blank text is rejected above.
            T value = json.Deserialize<T>(text);
            if (value == null) {
                throw new IOException("TUN_NATIVE_INPUT_INVALID");
            }
            return value;
        });
    }
}
