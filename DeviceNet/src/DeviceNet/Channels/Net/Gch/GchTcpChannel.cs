/*
 * Adds device commands to a TCP channel: each wraps a numeric ID and payload in a Message, and
 * requests await a reply whose ID here is the request ID plus 0x1000. SendCalibrationFile builds
 * one of two payload layouts and checks the reply's status byte. For the Falcon layout it then
 * calls FileExists repeatedly until the device has removed the file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DeviceNet.Data.Gch;
using DeviceNet.Messaging;

namespace DeviceNet.Channels.Net.Gch
{
    internal class GchTcpChannel : DeviceTcpChannel
    {
        /// <summary>
        /// Upper bound, in seconds, on polling for the Falcon file to disappear after a successful
        /// send.
        /// </summary>
        private const int WaitForDeviceToConsumeCalibrationFileDelaySec = 20;

        /// <summary>
        /// Uses SendAsync rather than SendReceiveAsync, so no reply ID is awaited.
        /// </summary>
        public Task StartCalibration()
        {
            return SendAsync(new Message(GchMessageID.StartCalibration, new byte[] { }));
        }

        public Task StopCalibration()
        {
            return SendAsync(new Message(GchMessageID.StopCalibration, new byte[] { }));
        }

        public async Task<GchVersionData> GetVersionData(double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            // The reply needs at least 20 bytes: five UInt32 values at offsets 0, 4, 8, 12 and 16,
            // read in machine byte order; a shorter payload makes BitConverter throw.
            NetworkMessage response = await SendReceiveAsync(new Message(0x0203, new byte[] { }), 0x1203, timeout_ms).ConfigureAwait(false);
            
            byte[] data = response.Message.Payload;
            var ver = new GchVersionData
            {
                TivaFirmwareVersion = BitConverter.ToUInt32(data, 0),
                TivaBuildNumber = BitConverter.ToUInt32(data, 4),
                DspFirmwareVersion = BitConverter.ToUInt32(data, 8),
                RadioFirmwareVersion = BitConverter.ToUInt32(data, 12),
                FpgaFirmwareVersion = BitConverter.ToUInt32(data, 16)
            };
            return ver;
        }

        public async Task<bool> FileExists(string filename)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // Raw UTF-8 bytes with no length prefix or terminator, so the message length
                    // marks where the name ends.
                    bw.Write(System.Text.Encoding.UTF8.GetBytes(filename));
                    var data = ms.ToArray();
                    NetworkMessage response = await SendReceiveAsync(new Message(0x0249, data), 0x1249, 10000).ConfigureAwait(false);
                    using (var ms2 = new MemoryStream(response.Message.Payload))
                    {
                        using (var br = new BinaryReader(ms2))
                        {
                            // BinaryReader reads the first four reply bytes as a little-endian
                            // Int32; any non-negative value, zero included, means the file exists,
                            // and a payload under four bytes throws EndOfStreamException.
                            int size = br.ReadInt32();
                            return size >= 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a file to the external device which it may then consume it.
        /// </summary>
        /// <param name="fwData">The data to send</param>
        /// <param name="isFalcon">Does the device need the Zenlanix Falcon protocol wrapping the file</param>
        /// <returns>Successfully sent or error message</returns>
        public async Task<string> SendCalibrationFile(byte[] fwData, bool isFalcon)
        {
            byte cmd = 7;
            byte[] data;
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    if (isFalcon)
                    {
                        // Send Falcon specific file info
                        string fileName = "cal.bin.ef";
                        // One-byte name length, the name, then the file bytes with no length
                        // field; the 10 ASCII characters are also 10 UTF-8 bytes.
                        bw.Write((byte)fileName.Length);
                        bw.Write(System.Text.Encoding.UTF8.GetBytes(fileName));
                        bw.Write(fwData);
                    }
                    else
                    {
                        // Command byte 7, a little-endian UInt32 length, then the data; 300 bytes
                        // begin 07 2C 01 00 00.
                        bw.Write(cmd);
                        bw.Write((uint)fwData.Length);
                        bw.Write(fwData);
                    }

                    data = ms.ToArray();
                }
            }

            var response = await SendReceiveAsync(
                new Message(0x0214, data),
                0x1214,
                60000).ConfigureAwait(false);

            if (response.Message.Payload.Length == 0)
            {
                // shouldn't happen since we sent at least one byte for the command type
                return "Device response to SendFile has 0 length payload";
            }

            // Only a first byte of 1 counts as success; any other value is returned in the
            // message.
            if (response.Message.Payload[0] != 1) // status code
            {
                return string.Format("Device responded to SendFile message with error code: {0}", response.Message.Payload[0]);
            }

            if (isFalcon)
            {
                // Polls back to back, checking elapsed time after each poll, so waiting can exceed
                // 20 seconds by one FileExists call's 10000 timeout.
                DateTime startWaitingForConsume = DateTime.Now;
                TimeSpan maxTime = TimeSpan.FromSeconds(WaitForDeviceToConsumeCalibrationFileDelaySec);
                while (true)
                {
                    bool exists = await FileExists("cal.bin.ef");
                    if (!exists)
                    {
                        break;
                    }

                    if ((DateTime.Now - startWaitingForConsume) > maxTime)
                    {
                        return string.Format("Device failed to consume file within {0} seconds", maxTime.TotalSeconds);
                    }
                }
            }

            // Success
            return null;
        }
    }
    /// <summary>
    /// Adds no members to DeviceUdpChannel.
    /// </summary>
    internal class GchUdpChannel : DeviceUdpChannel
	{

	}
}
