/*
 * Resolves a paired Bluetooth phone, opens an RFCOMM socket to its Hands-Free Audio Gateway
 * service, and exchanges AT commands with it so the active call can be hung up.
 * HfpAtHangup.TrySendChupAsync drives the whole sequence. ConnectAsync finds the device through
 * ResolvePhoneAsync, then connects the socket and wraps it in a writer and a reader.
 * RunServiceLevelConnectionAsync sends the handshake, and SendCommandAsync sends AT+CHUP.
 * DisposeAsync then detaches both streams and closes the socket. Every reply is collected by
 * ReadUntilAsync, which gathers ASCII text until it sees OK or ERROR or its deadline passes.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace PhoneAppBridge.Hfp
{
    /// <summary>
    /// Minimal HFP Audio Gateway client speaking AT commands over the
    /// Windows.Devices.Bluetooth.Rfcomm stack (RFCOMM to the phone's
    /// Hands-Free Audio Gateway service, UUID 0x111F).
    ///
    /// Used purely as a control channel:
    ///   AT+BRSF=0   -> trivial feature handshake
    ///   AT+CHUP     -> hang up the active call on the phone
    /// </summary>
    internal sealed class HfpAtClient : IAsyncDisposable
    {
        private static readonly Guid HandsFreeAudioGatewayUuid =
            new Guid("0000111F-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// The socket, writer and reader are all null until ConnectAsync succeeds. While null,
        /// SendAsync and ReadUntilAsync return without doing anything.
        /// </summary>
        private StreamSocket _socket;
        private DataWriter _writer;
        private DataReader _reader;

        /// <summary>
        /// Resolve the phone (over Windows.Devices.Bluetooth), open RFCOMM to its
        /// HFP Audio Gateway service.
        /// Returns null if the phone can't be resolved or the service isn't there.
        /// </summary>
        public static async Task<HfpAtClient> ConnectAsync(string containerId, string deviceNameHint, Action<string> log, CancellationToken ct = default)
        {
            // A null result means no paired device matched or could be opened. Nothing has been
            // opened yet at that point, so there is nothing to clean up.
            BluetoothDevice device = await ResolvePhoneAsync(containerId, deviceNameHint, log, ct);
            if (device == null)
            {
                return null;
            }

            try
            {
                // Uncached makes the query go to the phone itself rather than to Windows' cached
                // service records.
                RfcommDeviceServicesResult services = await device.GetRfcommServicesForIdAsync(
                    RfcommServiceId.FromUuid(HandsFreeAudioGatewayUuid),
                    BluetoothCacheMode.Uncached);
                if (services == null || services.Services.Count == 0)
                {
                    log?.Invoke("HFP AT: phone does not advertise Hands-Free Audio Gateway RFCOMM service.");
                    return null;
                }

                using RfcommDeviceService service = services.Services[0];
                // If the connect below fails, the socket is disposed and null is returned. The
                // half-built client is simply dropped.
                HfpAtClient client = new HfpAtClient();
                client._socket = new StreamSocket();
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The socket connect is aborted either by the caller's token or after 8
                    // seconds. Both cases land in the catch below, so they are logged and turned
                    // into null rather than rethrown.
                    timeout.CancelAfter(TimeSpan.FromSeconds(8));
                    try
                    {
                        await client._socket.ConnectAsync(
                            service.ConnectionHostName,
                            service.ConnectionServiceName,
                            SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication).AsTask(timeout.Token);
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke($"HFP AT: RFCOMM connect failed ({ex.GetType().Name} hr=0x{ex.HResult:X8}).");
                        client._socket.Dispose();
                        return null;
                    }
                }

                client._writer = new DataWriter(client._socket.OutputStream);
                // Partial lets LoadAsync(512) complete with whatever bytes have arrived instead of
                // waiting for all 512. ReadUntilAsync depends on this to see short replies such as
                // OK.
                client._reader = new DataReader(client._socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
                return client;
            }
            finally
            {
                // The device is disposed on every exit path. The socket was connected through the
                // service's host and service names, so the device object is not kept.
                device.Dispose();
            }
        }

        /// <summary>
        /// HFP service-level handshake: AT+BRSF=0, AT+CIND=?, AT+CIND?, AT+CMER.
        /// Returns true if the last reply holds OK or holds no ERROR.
        /// </summary>
        public async Task<bool> RunServiceLevelConnectionAsync(Action<string> log, CancellationToken ct = default)
        {
            // Each command's reply is read and discarded before the next command is sent. This
            // keeps one reply from being read as the next command's answer. Each read stops early
            // on OK or ERROR, or after 1.5 s.
            await SendAsync("AT+BRSF=0\r", log, ct);
            await ReadUntilAsync(TimeSpan.FromMilliseconds(1500), ct);
            await SendAsync("AT+CIND=?\r", log, ct);
            await ReadUntilAsync(TimeSpan.FromMilliseconds(1500), ct);
            await SendAsync("AT+CIND?\r", log, ct);
            await ReadUntilAsync(TimeSpan.FromMilliseconds(1500), ct);
            await SendAsync("AT+CMER=3,0,0,1\r", log, ct);
            string rep = await ReadUntilAsync(TimeSpan.FromMilliseconds(1500), ct);
            // An empty reply, as when the read times out, counts as success. So does any text
            // without ERROR. Only text with ERROR and no OK gives false: "" yields true, but
            // "\r\nERROR\r\n" yields false.
            return rep.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0
                || rep.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) < 0;
        }

        public async Task<string> SendCommandAsync(string command, Action<string> log, CancellationToken ct = default)
        {
            // Any trailing CR and LF characters are stripped and exactly one CR is appended. For
            // example, "AT+CHUP" and "AT+CHUP\r\n" both go out as "AT+CHUP\r".
            string c = command.TrimEnd('\r', '\n') + "\r";
            await SendAsync(c, log, ct);
            return await ReadUntilAsync(TimeSpan.FromMilliseconds(3000), ct);
        }

        private async Task SendAsync(string command, Action<string> log, CancellationToken ct)
        {
            if (_writer == null)
            {
                return;
            }
            _writer.WriteString(command);
            // StoreAsync pushes the buffered text onto the socket. If the token is cancelled here,
            // the exception leaves this method.
            await _writer.StoreAsync().AsTask(ct);
            log?.Invoke("HFP AT: > " + command.TrimEnd('\r', '\n'));
        }

        /// <summary>
        /// Returns whatever text arrived before OK or ERROR was seen or the deadline passed, which
        /// may be empty. A failed or timed-out LoadAsync, including one cancelled by the caller's
        /// token, ends the loop quietly instead of throwing.
        /// </summary>
        private async Task<string> ReadUntilAsync(TimeSpan timeout, CancellationToken ct)
        {
            StringBuilder sb = new StringBuilder();
            if (_reader == null)
            {
                return "";
            }
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Each LoadAsync gets its own linked source limited to the time that is left,
                    // so a single wait cannot run past the overall deadline.
                    cts.CancelAfter(deadline - DateTime.UtcNow);
                    uint got;
                    try
                    {
                        got = await _reader.LoadAsync(512).AsTask(cts.Token);
                    }
                    catch
                    {
                        break;
                    }
                    if (got == 0)
                    {
                        // A zero-byte load does not end the read; the loop keeps trying until the
                        // deadline.
                        continue;
                    }
                    byte[] buf = new byte[got];
                    _reader.ReadBytes(buf);
                    // Each chunk is decoded on its own, which is sound because ASCII maps one byte
                    // to one character.
                    sb.Append(Encoding.ASCII.GetString(buf));
                    string acc = sb.ToString();
                    // The search covers all the text gathered so far. A reply that arrives as
                    // "\r\n+CIND: 1\r\n" and then "\r\nOK\r\n" stops only after the second chunk.
                    if (acc.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0
                        || acc.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        break;
                    }
                }
            }
            return sb.ToString();
        }

        public async ValueTask DisposeAsync()
        {
            // Detach the Reader/Writer from the socket before disposing the socket.
            try
            {
                // Each detach has its own try so that a failure in one still lets the other run
                // and the socket be disposed. A second DisposeAsync call finds every field null
                // and does nothing.
                _reader?.DetachStream();
            }
            catch
            {
            }
            try
            {
                _writer?.DetachStream();
            }
            catch
            {
            }
            _reader = null;
            _writer = null;
            _socket?.Dispose();
            _socket = null;
            // Disposal finishes synchronously; this await only completes the async method.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Searches paired devices, asking for both container-id properties. The first device whose
        /// container id equals containerId and that opens is returned at once. Otherwise the first
        /// device whose name and deviceNameHint contain one another, ignoring case, is opened after
        /// the loop. For example, hint "Pixel" matches "Pixel 7", and hint "My Pixel 7 Pro" also
        /// matches "Pixel 7".
        /// </summary>
        private static async Task<BluetoothDevice> ResolvePhoneAsync(string containerId, string deviceNameHint, Action<string> log, CancellationToken ct)
        {
            // A null or unparsable containerId leaves wanted as Guid.Empty. That turns off
            // container matching, so only the name hint can find a device.
            Guid.TryParse(containerId, out Guid wanted);

            DeviceInformationCollection paired;
            try
            {
                string sel = BluetoothDevice.GetDeviceSelectorFromPairingState(true);
                paired = await DeviceInformation.FindAllAsync(sel, new[] { "System.Devices.ContainerId", "System.Devices.Aep.ContainerId" })
                    .AsTask(ct);
            }
            catch (Exception ex)
            {
                log?.Invoke("HFP AT: enumerate devices failed: " + ex.Message);
                return null;
            }

            DeviceInformation byName = null;
            foreach (DeviceInformation di in paired)
            {
                if (wanted != Guid.Empty && TryGetContainer(di, out Guid cid) && cid == wanted)
                {
                    BluetoothDevice resolved = await TryFromIdAsync(di.Id, ct);
                    if (resolved != null)
                    {
                        return resolved;
                    }
                }

                // Only the first name match is remembered; later ones are ignored even if it later
                // fails to open.
                if (byName == null && !string.IsNullOrWhiteSpace(deviceNameHint) && !string.IsNullOrWhiteSpace(di.Name))
                {
                    if (di.Name.Contains(deviceNameHint, StringComparison.OrdinalIgnoreCase)
                        || deviceNameHint.Contains(di.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        byName = di;
                    }
                }
            }

            if (byName != null)
            {
                // If this one candidate cannot be opened the result is null; no other name match
                // is tried.
                return await TryFromIdAsync(byName.Id, ct);
            }

            return null;
        }

        /// <summary>
        /// Checks the two keys in order and accepts a value stored either as a Guid or as a
        /// parsable string. The first usable value wins.
        /// </summary>
        private static bool TryGetContainer(DeviceInformation di, out Guid container)
        {
            container = Guid.Empty;
            foreach (string key in new[] { "System.Devices.ContainerId", "System.Devices.Aep.ContainerId" })
            {
                if (di.Properties?.TryGetValue(key, out object value) == true)
                {
                    if (value is Guid g)
                    {
                        container = g;
                        return true;
                    }
                    if (value is string s && Guid.TryParse(s, out Guid parsed))
                    {
                        container = parsed;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Any failure, including cancellation, becomes null. Callers therefore treat it as "device
        /// not available".
        /// </summary>
        private static async Task<BluetoothDevice> TryFromIdAsync(string id, CancellationToken ct)
        {
            try
            {
                return await BluetoothDevice.FromIdAsync(id).AsTask(ct);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// AT+CHUP hangup path. Sends AT+CHUP over the phone's RFCOMM HFP AG and
    /// returns true when the phone acknowledges.
    /// </summary>
    public static class HfpAtHangup
    {
        /// <summary>
        /// Connects, runs the handshake, sends AT+CHUP and returns true only when that reply
        /// contains OK. The handshake's own result is ignored. The client is disposed in every
        /// case, cancellation returns false without logging, and any other exception is logged and
        /// returns false.
        /// </summary>
        public static async Task<bool> TrySendChupAsync(string containerId, string deviceNameHint, Action<string> log, CancellationToken ct = default)
        {
            try
            {
                HfpAtClient client = await HfpAtClient.ConnectAsync(containerId, deviceNameHint, log, ct);
                if (client == null)
                {
                    log?.Invoke("HFP CHUP: could not open RFCOMM to the phone; skipping AT+CHUP.");
                    return false;
                }

                try
                {
                    await client.RunServiceLevelConnectionAsync(log, ct);
                    string rep = await client.SendCommandAsync("AT+CHUP", log, ct);
                    // The OK check is a case-insensitive substring search over the whole reply
                    // text.
                    bool ok = rep.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0;
                    log?.Invoke(ok
                        ? "HFP CHUP: AT+CHUP acknowledged (OK) — call terminated on the phone."
                        : "HFP CHUP: AT+CHUP sent but no OK (response='" + Sanitize(rep) + "').");
                    return ok;
                }
                finally
                {
                    await client.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                log?.Invoke("HFP CHUP: failed (" + ex.GetType().Name + "): " + ex.Message);
                return false;
            }
        }

        private static string Sanitize(string s)
        {
            // Turns CR and LF into the visible sequences \r and \n so a multi-line reply fits on
            // one log line.
            return s.Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
