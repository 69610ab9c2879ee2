/*
 * Builds the phone list by reading Client.V2$ as back-to-back fixed-size ClientV2 records and, for
 * each, following the cell and spouse-cell positions into Phrase.V2$ to read length-prefixed ASCII
 * strings. SetupConfiguration and SetupLogger must run before RunSync, which reads the
 * AVIMark:Path setting and logs through the stored logger. Each record's 1-based index becomes the
 * client ID, and hyphens are stripped from each phone number.
 */
using System;
using CRM_SDK;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AVIMark
{
    public class SyncClient : IClientSync
    {
        private IConfiguration _configuration;
        private ILogger _logger;

        public event IClientSync.ClientUpdateDelegate ClientUpdate;

        public List<PhoneClient> RunSync()
        {
            var clients = new List<PhoneClient>();
            // A missing or empty path is logged and gives an empty list, not an exception.
            var clientFolderLocation = _configuration.GetSection("AVIMark")["Path"];
            if (string.IsNullOrEmpty(clientFolderLocation))
            {
                _logger.LogInformation("No path found");
                return clients;
            }

            try
            {
                // FileShare.ReadWrite lets the open succeed while the program itself holds the
                // files open for writing; both are closed when the sync returns or throws.
                using var clientfileStream = new FileStream(Path.Combine(clientFolderLocation, "Client.V2$"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var phrasefileStream = new FileStream(Path.Combine(clientFolderLocation, "Phrase.V2$"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var ClientSize = Marshal.SizeOf(typeof(Layouts.ClientV2));
                // One buffer serves every phrase: a length byte is at most 255, so 500 bytes
                // always suffice.
                var phrase = new byte[500];
                while (clientfileStream.Position < clientfileStream.Length)
                {
                    // ClientV2 marshals to 512 bytes, so the record starting at position 1024 gets
                    // ID 1024 / 512 + 1 = 3; resizing any layout field changes every ID.
                    var offset = clientfileStream.Position / ClientSize;
                    offset++;
                    // Reset per record so a missing number never inherits the previous client's
                    // value.
                    string cell = string.Empty;
                    string SpouseCell = string.Empty;
                    var client = clientfileStream.ReadStruct<Layouts.ClientV2>();
                    // Positions 0 and 1 mean no number; otherwise the position is 1-based, so 101
                    // seeks to byte 100, where a length byte precedes the text. ReadByte's -1 at
                    // end of file also fails the > 0 test.
                    if (client.CellLocation > 1)
                    {
                        phrasefileStream.Seek(client.CellLocation - 1, SeekOrigin.Begin);
                        var phraseLength = phrasefileStream.ReadByte();
                        if (phraseLength > 0)
                        {
                            phrasefileStream.Read(phrase, 0, phraseLength);
                            cell = Encoding.ASCII.GetString(phrase, 0, phraseLength);
                        }
                    }
                    if (client.SpouseCellLocation > 1)
                    {
                        phrasefileStream.Seek(client.SpouseCellLocation - 1, SeekOrigin.Begin);
                        var phraseLength = phrasefileStream.ReadByte();
                        if (phraseLength > 0)
                        {
                            phrasefileStream.Read(phrase, 0, phraseLength);
                            SpouseCell = Encoding.ASCII.GetString(phrase, 0, phraseLength);
                        }
                    }
                    // E.g. area code 555 and phone 123-4567 give Phone 5551234567.
                    var syncClient = new PhoneClient()
                    {
                        ClientId = offset.ToString(),
                        FirstName = client.FirstName(),
                        LastName = client.LastName(),
                        Phone = client.AreaCode() + client.Phone().Replace("-", ""),
                        WorkPhone = client.Work().Replace("-", ""),
                        FaxNo = client.Fax().Replace("-", ""),
                        CellPhone = cell.Replace("-",""),
                        SpouseCell = SpouseCell.Replace("-",""),
                    };
                    clients.Add(syncClient);
                }
                return clients;
            }
            catch (Exception ex)
            {
                // Rethrown after logging to the console, so a failure midway returns no partial
                // list.
                Console.WriteLine(ex);
                throw;
            }
        }

        public void SetupConfiguration(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void SetupLogger(ILogger logger)
        {
            _logger = logger;
        }
    }

    public static class FileStreamExtensions
    {
        /// <summary>
        /// On a full read, advances the stream by exactly the marshalled size of T, which keeps
        /// RunSync's position-based numbering in step; the buffer stays pinned only for the
        /// PtrToStructure copy.
        /// </summary>
        public static T ReadStruct<T>(this FileStream stream) where T : struct
        {
            var sz = Marshal.SizeOf(typeof(T));
            var buffer = new byte[sz];
            stream.Read(buffer, 0, sz);

            var pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var structure = (T)Marshal.PtrToStructure(pinnedBuffer.AddrOfPinnedObject(), typeof(T));
            pinnedBuffer.Free();
            return structure;
        }
    }
}
