/*
 * Maps one 512-byte Client.V2$ record onto a packed sequential struct so Marshal.PtrToStructure
 * can copy raw file bytes straight into it. Most text fields are a length byte followed by a
 * fixed-width ASCII array; each accessor decodes just the first length bytes, trims whitespace and
 * returns empty for length zero. Cell and spouse-cell numbers live in the phrase file, so the
 * record holds only their positions. Byte arrays without accessors fill the gaps that keep later
 * fields at their offsets.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AVIMark
{
    internal static class Layouts
    {
        /// <summary>
        /// Pack = 1 puts the ushort and uint fields directly after the preceding bytes; with
        /// default packing they would be aligned, SizeOf would exceed 512 and every record after
        /// the first would be misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct ClientV2
        {
            /// <summary>
            /// Bytes 0–39. Field order and every SizeConst set the offsets below, so resizing or
            /// inserting one field shifts all later ones and the record size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            byte[] NotUsed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            byte[] _AorD;
            /// <summary>
            /// Decodes the single byte at offset 40; IsActive is true only for an uppercase A.
            /// </summary>
            public string AorD()
            {
                return Encoding.ASCII.GetString(_AorD);
            }
            public bool IsActive()
            {
                return this.AorD() == "A";
            }
            public byte TitleLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            byte[] _Title;
            public string Title()
            {
                // The length is a byte, so this test only catches zero; a length above the array
                // size, here 8, makes GetString throw ArgumentOutOfRangeException. The same holds
                // for every accessor below, and in RunSync that exception ends the sync.
                if (TitleLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_Title, 0, TitleLength).Trim();
            }
            /// <summary>
            /// Last name: length at offset 50, text in bytes 51–75.
            /// </summary>
            public byte LastLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            byte[] _LastName;
            public string LastName()
            {
                if (LastLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_LastName, 0, LastLength).Trim();
            }
            public byte Address1Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            byte[] _Address1;
            public string Address1()
            {
                if (Address1Length <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_Address1, 0, Address1Length).Trim();
            }
            public byte Address2Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            byte[] _Address2;
            public string Address2()
            {
                if (Address2Length <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_Address2, 0, Address2Length).Trim();
            }
            public byte CityLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            byte[] _City;
            public string City()
            {
                if (CityLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_City, 0, CityLength).Trim();
            }
            public byte StateLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            byte[] _State;
            public string State()
            {
                if (StateLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_State, 0, StateLength).Trim();
            }
            public byte ZIPLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            byte[] _ZIPCode;
            public string ZIPCode()
            {
                if (ZIPLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_ZIPCode, 0, ZIPLength).Trim();
            }
            /// <summary>
            /// Area code: length at 163, text at 164–166; RunSync prefixes it to Phone, whose
            /// length is at 167 and text at 168–175.
            /// </summary>
            public byte AreaCodeLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            byte[] _AreaCode;
            public string AreaCode()
            {
                if (AreaCodeLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_AreaCode, 0, AreaCodeLength).Trim();
            }
            public byte PhoneLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            byte[] _Phone;
            public string Phone()
            {
                if (PhoneLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_Phone, 0, PhoneLength).Trim();
            }
            /// <summary>
            /// First name: length at 176, text at 177–196.
            /// </summary>
            public byte FirstLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            byte[] _FirstName;
            public string FirstName()
            {
                if (FirstLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_FirstName, 0, FirstLength).Trim();
            }
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] NotUsed1;
            /// <summary>
            /// Work phone: length at 201, text at 202–221.
            /// </summary>
            public byte WorkLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            byte[] _Work;
            public string Work()
            {
                if (WorkLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_Work, 0, WorkLength).Trim();
            }
            public byte ClientCodesLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            byte[] _ClientCodes;
            public string ClientCodes()
            {
                if (ClientCodesLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_ClientCodes, 0, ClientCodesLength).Trim();
            }
            public byte ClassCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
            public byte[] NotUsed2;
            /// <summary>
            /// Raw 2-byte value at offsets 253–254; nothing here turns it into a date.
            /// </summary>
            public ushort SuspendToDate;
            byte _SuspendFlag;
            public bool SuspendFlag()
            {
                // Only the exact byte value 1 at offset 255 counts as suspended; 2 or 255 read as
                // false.
                return this._SuspendFlag == 1;
            }
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            byte[] Field27;
            public byte Location;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 39)]
            byte[] Field29;
            /// <summary>
            /// Raw uint at offsets 303–306.
            /// </summary>
            public uint EmailLocation;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] NotUsed4;
            /// <summary>
            /// Fax: length at 311, text at 312–323.
            /// </summary>
            public byte FaxLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            byte[] _Fax;
            public string Fax()
            {
                if (FaxLength <= 0)
                {
                    return string.Empty;
                }
                return Encoding.ASCII.GetString(_Fax, 0, FaxLength).Trim();
            }
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 73)]
            byte[] NotUsed5;
            /// <summary>
            /// Cell position at 397–400 and spouse-cell position at 439–442; RunSync treats 0 and 1
            /// as absent and otherwise seeks to the value minus one.
            /// </summary>
            public uint CellLocation;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 38)]
            byte[] NotUsed6;
            public uint SpouseCellLocation;
            /// <summary>
            /// The final 69 bytes end the record at byte 511, giving the 512 that RunSync divides
            /// positions by.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 69)]
            byte[] NotUsed3;
        }
    }
}
