/*
 * Reads an S-record (SREC) file named on the command line and builds an image of the window from
 * the start address for size bytes, with 0xFF where no data falls. It computes a 32-bit CRC over
 * that image's 4-byte words except the last. It writes a copy of the input with an S3 record
 * holding the CRC, placed at the window's last four bytes, inserted before the S7 record. Main
 * parses the arguments, then runs LoadDataIntoBuffer, CRC32Calculate, Compute_Checksum and
 * copyAndInsertLine in that order. These share the static fields, above all srcFile and
 * sProgRecord, which PROG_Process_SREC fills for each line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace HSW0257_CS
{
    internal class Program
    {
        /// <summary>
        /// startAddress is the window's first address and size its byte count; crc holds the CRC
        /// computed over that window.
        /// </summary>
        private static uint startAddress, size, crc;
        private static uint index;
        private static string sourcePath, destPath;
        /// <summary>
        /// Image of the window: byte i holds address startAddress + i.
        /// </summary>
        private static byte[] bufferData;
        private static TextReader srcFile;
        private static TextWriter destFile;
        /// <summary>
        /// Record most recently decoded by PROG_Process_SREC; after LoadDataIntoBuffer it holds the
        /// record that stopped loading, which Main requires to be S7.
        /// </summary>
        private static ProgRecord sProgRecord;

        // **************************************************
        //
        // Software Part Number = HSW0257
        //
        // **************************************************
        private static string SoftwarePartNumber = "HSW0257";
        private static string RevisionNumber = "1.03";
        /// <summary>
        /// Set when an argument fails to parse or the source file is missing, so Main prints usage
        /// and stops.
        /// </summary>
        private static bool badInputs = false;

        private static void Main(string[] args)
        {
            Console.WriteLine("\n\nNorthwind Avionics Ltd - Copyright 2013");
            Console.WriteLine(SoftwarePartNumber + " CRC32 Insert Utility for SREC, Rev " + RevisionNumber);

            try
            {
                // A value containing 0x in either case is parsed as hex once the prefix is
                // removed, otherwise as decimal; too few arguments or a bad number throws and
                // lands in the catch below.
                if (args[1].ToUpper().Contains("0X"))
                {
                    startAddress = Convert.ToUInt32(args[1].ToUpper().Replace("0X", ""), 16);
                }
                else
                {
                    startAddress = Convert.ToUInt32(args[1]);
                }
                if (args[2].ToUpper().Contains("0X"))
                {
                    size = Convert.ToUInt32(args[2].ToUpper().Replace("0X", ""), 16);
                }
                else
                {
                    size = Convert.ToUInt32(args[2]);
                }
                // Both paths lose single quotes and have backslashes turned into forward slashes.
                destPath = args[3].Replace("'", "").Replace("\\", "/");
                sourcePath = args[0].Replace("'", "").Replace("\\", "/");
                if (!File.Exists(sourcePath))
                {
                    Console.WriteLine("\nINVALID Source File");
                    badInputs = true;
                }
            }
            catch
            {
                Console.WriteLine("\nINVALID Inputs");
                badInputs = true;
            }
            // Exactly four arguments are needed, so extras are rejected here even when the first
            // four parsed.
            if (args.Length != 4 || badInputs)
            {
                Console.WriteLine("\nUsage:\n    sreccrc.exe <input file> <start address> <size> <output file>");
                return;
            }

            try
            {

                Console.WriteLine("  Start: " + startAddress + " (0x" + string.Format("{0:X}", startAddress) + ")");
                Console.WriteLine("  Length: " + size + " (0x" + string.Format("{0:X}", size) + ")");
                Console.WriteLine("  Source: " + sourcePath);
                Console.WriteLine("  Destination: " + destPath);
                //Open Files
                srcFile = new StreamReader(sourcePath);  //HEX or S19 file
                // StreamWriter creates or overwrites the destination before any of the source has
                // been parsed.
                destFile = new StreamWriter(destPath);
                //Allocate Data Buffer
                bufferData = new byte[size];
                //Clear Data Buffer to 0xFF
                for (index = 0; index < size; index++)
                {
                    // Addresses that no data record covers stay 0xFF, so gaps enter the CRC as
                    // erased bytes.
                    bufferData[index] = 0xFF;
                }
                //Copy File into Buffer
                LoadDataIntoBuffer();
                //No EOF Record so discontinue
                if (sProgRecord.eRecordType != RecordType.EOF_RECORD)
                {
                    // Reached when loading stopped at a record other than S7, such as a bad line
                    // or an S1 record, or when the file ended right after a data record.
                    Console.WriteLine("ERROR: FILE FORMAT ERROR");
                    return;
                }
                //Compute CRC32 of Buffer
                crc = CRC32Calculate(bufferData, size);
                //Chance CRC32 to Hex String
                string crcString = Convert.ToString(crc, 16).PadLeft(8, '0').ToUpper();
                //Switch CRC from Little to Big Endian
                crcString = crcString.Substring(6, 2) + crcString.Substring(4, 2) + crcString.Substring(2, 2) + crcString.Substring(0, 2);
                //Create SREC Address String
                String crcAddress = Convert.ToString(startAddress + size - 4, 16).PadLeft(8, '0').ToUpper();
                //Create SREC CRC Insert Line
                string crcLine = "S309" + crcAddress + crcString;
                //Append SREC Checksum
                crcLine = Compute_Checksum(crcLine);
                //Copy Input File into Output and Insert CRC Prior to EOF record
                copyAndInsertLine(crcLine);
                //Close Files
                srcFile.Close();
                // Closing the writer flushes the buffered output lines to the destination file.
                destFile.Close();
                Console.WriteLine("CONVERSION COMPLETE\n");
            }
            catch (System.Exception ex)
            {
                // An exception after the argument checks, such as a non-hex digit in a record or
                // an I/O failure, ends up here with its message.
                Console.WriteLine("\nERROR\n");
                Console.WriteLine(ex.Message);
                Console.WriteLine("\nERROR\n");
            }
        }

        /// <summary>
        /// crcLine arrives from Main as S309, the 8-digit address startAddress + size - 4, then the
        /// CRC least significant byte first plus its checksum. For example, CRC 0x12345678 is
        /// written as 78563412, so the CRC fills the window's last four bytes.
        /// </summary>
        private static void copyAndInsertLine(string crcLine)
        {
            // Reopens the source so copying starts from its first line, because LoadDataIntoBuffer
            // left the reader partway through.
            srcFile.Close();
            srcFile = new StreamReader(sourcePath);
            string line;
            while ((line = srcFile.ReadLine()) != null)
            {
                sProgRecord = new ProgRecord();
                PROG_Process_SREC(line);
                // Every input line is written unchanged, and the CRC line goes just before each S7
                // record.
                if (sProgRecord.eRecordType == RecordType.EOF_RECORD)
                {
                    //Insert CRC Line Prior to EOF
                    destFile.WriteLine(crcLine);
                }
                destFile.WriteLine(line);
            }
        }

        /// <summary>
        /// Skips the two type characters, sums the remaining hex pairs (count, address, data)
        /// modulo 256 and appends the complement. Example: pairs summing to 0x1F2 leave 0xF2, whose
        /// complement 0x0D is appended as 0D.
        /// </summary>
        private static string Compute_Checksum(string line)
        {
            int len = (line.Length - 2) / 2;
            byte[] arr = new byte[len];
            int k = 0;
            for (; k < len; k++)
            {
                arr[k] = Convert.ToByte(line.Substring(2 + k * 2, 2), 16);
            }
            byte checksum = 0x00;
            k = 0;
            for (; k < len; k++)
            {
                checksum = (byte)(checksum + arr[k]);
            }
            checksum = (byte)~checksum;
            return line + Convert.ToString(checksum, 16).PadLeft(2, '0').ToUpper();
        }

        /// <summary>
        /// Bit-serial CRC with polynomial 0x04C11DB7, kept as one bit per element of crcGen. The
        /// register starts at all ones, shifts left and takes data most significant bit first, with
        /// no final inversion. Each word is read by BitConverter in the machine's byte order.
        /// </summary>
        private static UInt32 CRC32Calculate(byte[] buf, uint u32Size)
        {
            uint u32NumWords, u32Value = 0xFFFFFFFF;
            uint u32Data, u32Temp;
            uint u32Polynomial = 0x04C11DB7;
            uint[] crcGen = new uint[32];
            uint i = 0;
            int j = 0, count = 0;

            //4 bytes/longword
            u32NumWords = (u32Size / 4) - 1;

            for (i = 0; i < 32; i++)
            {
                crcGen[i] = 1;
            }
            // u32Value is rebuilt after each word, so it returns 0xFFFFFFFF if no word was
            // processed.
            while (u32NumWords-- > 0)
            {
                u32Data = BitConverter.ToUInt32(buf, 4 * count++);
                for (i = 0; i < 32; i++)
                {
                    // Snapshot of the register before this shift, so the updates below read the
                    // old bits.
                    u32Temp = crcGen[31] << 31 | crcGen[30] << 30 | crcGen[29] << 29 | crcGen[28] << 28 |
                        crcGen[27] << 27 | crcGen[26] << 26 | crcGen[25] << 25 | crcGen[24] << 24 |
                        crcGen[23] << 23 | crcGen[22] << 22 | crcGen[21] << 21 | crcGen[20] << 20 |
                        crcGen[19] << 19 | crcGen[18] << 18 | crcGen[17] << 17 | crcGen[16] << 16 |
                        crcGen[15] << 15 | crcGen[14] << 14 | crcGen[13] << 13 | crcGen[12] << 12 |
                        crcGen[11] << 11 | crcGen[10] << 10 | crcGen[9] << 9 | crcGen[8] << 8 |
                        crcGen[7] << 7 | crcGen[6] << 6 | crcGen[5] << 5 | crcGen[4] << 4 |
                        crcGen[3] << 3 | crcGen[2] << 2 | crcGen[1] << 1 | crcGen[0];
                    // Feedback is the current data bit XOR the old top bit; bit 0 of the
                    // polynomial is 1, so the new bit 0 equals the feedback.
                    crcGen[0] = (u32Data >> (31 - (int)i)) % 2 ^ crcGen[31];
                    for (j = 1; j < 32; j++)
                    {
                        // Each bit takes the old bit below it, XORed with the feedback wherever
                        // the polynomial has a 1.
                        crcGen[j] = (crcGen[0] & ((u32Polynomial >> j) % 2)) ^
                            ((u32Temp >> (j - 1)) % 2);
                    }
                }
                u32Value = crcGen[31] << 31 | crcGen[30] << 30 | crcGen[29] << 29 | crcGen[28] << 28 |
                    crcGen[27] << 27 | crcGen[26] << 26 | crcGen[25] << 25 | crcGen[24] << 24 |
                    crcGen[23] << 23 | crcGen[22] << 22 | crcGen[21] << 21 | crcGen[20] << 20 |
                    crcGen[19] << 19 | crcGen[18] << 18 | crcGen[17] << 17 | crcGen[16] << 16 |
                    crcGen[15] << 15 | crcGen[14] << 14 | crcGen[13] << 13 | crcGen[12] << 12 |
                    crcGen[11] << 11 | crcGen[10] << 10 | crcGen[9] << 9 | crcGen[8] << 8 |
                    crcGen[7] << 7 | crcGen[6] << 6 | crcGen[5] << 5 | crcGen[4] << 4 |
                    crcGen[3] << 3 | crcGen[2] << 2 | crcGen[1] << 1 | crcGen[0];
            }
            return u32Value;
        }

        /// <summary>
        /// Reads the source from its current position, copying S3 data into bufferData and skipping
        /// S0 records; any other record ends loading and stays in sProgRecord.
        /// </summary>
        private static void LoadDataIntoBuffer()
        {
            string line;
            uint offset = 0;
            while ((line = srcFile.ReadLine()) != null)
            {
                sProgRecord = new ProgRecord();
                PROG_Process_SREC(line);
                if (sProgRecord.eRecordType == RecordType.DATA_RECORD)
                {
                    //Copy Portion/All of Record into Area
                    if (sProgRecord.u32Addr >= startAddress && sProgRecord.u32Addr < (startAddress + size))
                    {
                        // Only records whose first address lies inside the window are used, so a
                        // record that starts before startAddress is skipped even where it
                        // overlaps.
                        offset = sProgRecord.u32Addr - startAddress;
                        // The copy is cut at the window's end: with start 0x1000 and size 0x100, a
                        // 16-byte record at 0x10F8 gives offset 0xF8 and copies min(16, 8) = 8
                        // bytes.
                        Array.Copy(sProgRecord.au8Data, 0, bufferData, offset, Math.Min(sProgRecord.u8Length, size - offset));
                    }
                    else
                    {
                        offset = 0;
                    }
                }
                else if (sProgRecord.eRecordType != RecordType.HEADER_RECORD)
                {
                    // S7 and every other line that is neither S3 nor S0 stops loading here.
                    return;
                }
            }
        }

        /// <summary>
        /// Decodes one line into sProgRecord, which the caller must allocate first.
        /// </summary>
        private static void PROG_Process_SREC(string line)
        {
            sProgRecord.eRecordType = RecordType.BAD_LINE;
            // Only S0, S3 and S7 are recognised; any other line, an empty one too, keeps BAD_LINE
            // and is not decoded.
            if (line.Length < 2)
            {
                return;
            }
            if (line[1] == '3')
            {
                sProgRecord.eRecordType = RecordType.DATA_RECORD;
            }
            else
            {
                if (line[1] == '0')
                {
                    sProgRecord.eRecordType = RecordType.HEADER_RECORD;
                }
                else
                {
                    if (line[1] == '7')
                    {
                        sProgRecord.eRecordType = RecordType.EOF_RECORD;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            // Every hex pair after the type is decoded. A 46-character S3 line gives 22 bytes:
            // count, 4 address, 16 data and checksum.
            int nArrSize = (line.Length - 2) / 2;
            byte[] arr = new byte[nArrSize];
            int k = 0;
            for (; k < nArrSize; k++)
            {
                arr[k] = Convert.ToByte(line.Substring(2 + k * 2, 2), 16);
            }
            byte checksum = 0x00;
            k = 0;
            for (; k < nArrSize; k++)
            {
                checksum = (byte)(checksum + arr[k]);
            }
            // A valid record's bytes, checksum included, sum to 0xFF, and its count byte equals
            // the number of bytes after it; a mismatch only prints Err and decoding goes on.
            if (checksum != 0xFF || arr[0] != (nArrSize - 1))
            {
                Console.WriteLine("Err");
            }
            // The address is two bytes for S0 and four for S3 and S7.
            int nAddrSize = (sProgRecord.eRecordType == RecordType.HEADER_RECORD) ? 2 : 4;
            // The address hex starts at character 4, after the type and count characters.
            sProgRecord.u32Addr = Convert.ToUInt32(line.Substring(4, nAddrSize * 2), 16);
            // Removes the count byte, the address bytes and the checksum byte, leaving only the
            // data bytes.
            sProgRecord.u8Length = (uint)(nArrSize - 1 - nAddrSize - 1);
            sProgRecord.au8Data = new byte[sProgRecord.u8Length];
            Array.Copy(arr, 1 + nAddrSize, sProgRecord.au8Data, 0, sProgRecord.u8Length);
        }
    }
}
