/*
 * Holds raw register bytes together with a register width, as read from or written to a device.
 * The constructor derives the register count from the byte length. ToByteArray returns all or a
 * slice of the registers, padded to whole registers, and ToString prints hex grouped by register.
 * ERROR is marked by null data and EMPTY by zero bytes, and Equals and GetHashCode keep the two
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixveren.Common {
    public class RegArray {
        public static readonly RegArray ERROR = new RegArray(1, null);
        public static readonly RegArray EMPTY = new RegArray(1, new byte[] {});

        public int BytesPerRegister { get; private set; }

        private byte[] Data { get; set; }

        public int RegisterCount { get; private set; }

        public RegArray(int bytesPerRegister, params byte[] data) {
            BytesPerRegister = bytesPerRegister;
            Data = data;
            // Rounds up to whole registers: 5 bytes at 2 per register give 1 + 4/2 = 3 registers,
            // the last one short. Zero bytes give 1 + (-1)/n = 1, since integer division truncates
            // toward zero, and null data gives 0.
            RegisterCount = (data == null) ? 0 : (1 + (data.Length - 1) / bytesPerRegister);
        }

        public override bool Equals(object obj) {
            if (!(obj is RegArray)) {
                return false;
            }
            RegArray other = (RegArray)obj;
            // Arrays of different register widths differ, as GetHashCode hashes the bytes alone;
            // ERROR equals only itself.
            if (RegisterCount != other.RegisterCount || BytesPerRegister != other.BytesPerRegister) {
                return false;
            }
            if (Data == null || other.Data == null) {
                return Data == other.Data;
            }
            // Both sides have the same register width here.
            int cmpBPR = Math.Max(BytesPerRegister, other.BytesPerRegister);
            return (obj is RegArray) && ToByteArray(cmpBPR).SequenceEqual(other.ToByteArray(cmpBPR));
        }

        private int? HashCode;
        public override int GetHashCode() {
            // Data is assigned only in the constructor, so the hash is computed once and cached.
            if (!HashCode.HasValue) {
                HashCode = (Data == null) ? 0 : ((System.Collections.IStructuralEquatable)Data).GetHashCode(EqualityComparer<byte>.Default);
            }
            return HashCode.Value;
        }

        public byte[] ToByteArray(int? bytesPerRegister = null, int regOffset = 0, int? regCount = null) {
            byte[] res = null;
            if (Data != null) {
                bytesPerRegister = bytesPerRegister ?? BytesPerRegister;
                regCount = regCount ?? (RegisterCount - regOffset);
                if (bytesPerRegister == BytesPerRegister) {
                    // The stored array itself is returned, not a copy, when the whole array is
                    // asked for and it holds only full registers.
                    if (0 == regOffset && regCount.Value == RegisterCount && (Data.Length % bytesPerRegister.Value == 0)) {
                        res = Data;
                    } else {
                        // Example: 5 bytes at 2 per register, regOffset 1 and the default regCount
                        // of 2 give a 4-byte result. Three bytes are copied from index 2 and the
                        // last byte stays zero.
                        res = new byte[regCount.Value * bytesPerRegister.Value];
                        // Slices registers regOffset .. regOffset+regCount-1; a short last register
                        // is padded with zeros.
                        Array.Copy(Data, regOffset * bytesPerRegister.Value, res, 0, Math.Min(regCount.Value * bytesPerRegister.Value, Data.Length - regOffset * bytesPerRegister.Value));
                    }
                } else {
                    res = new byte[regCount.Value * bytesPerRegister.Value];
                    throw new NotImplementedException();
                }
            }
            return res;
        }

        public string ToASCII() {
            return System.Text.Encoding.ASCII.GetString(ToByteArray(1));
        }

        public override string ToString() {
            string str = null;
            if (Data != null) {
                if (Data.Length == 0) {
                    str = "";
                } else {
                    // Capacity is two hex digits per byte plus one space per register boundary, so
                    // bytes 0A 0B 0C at 2 per register print as "0A0B 0C".
                    StringBuilder sb = new StringBuilder(Data.Length * 2 + (Data.Length - 1) / BytesPerRegister);
                    for (int i = 0; i < Data.Length; i++) {
                        if (i > 0 && 0 == i % BytesPerRegister) {
                            sb.Append(" ");
                        }
                        sb.AppendFormat("{0:X2}", Data[i]);
                    }
                    str = sb.ToString();
                }
            }
            return str;
        }
    }
}
