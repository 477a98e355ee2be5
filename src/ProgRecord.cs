/*
 * Holds one decoded S-record line: its kind, start address and data bytes.
 */
namespace HSW0257_CS
{
    public enum RecordType
    {
        BAD_LINE,
        HEADER_RECORD,
        DATA_RECORD,
        EOF_RECORD,
        TOMBSTONE
    }

    public class ProgRecord
    {
        public RecordType eRecordType;
        public uint u32Addr;
        public uint u8Length;
        public byte[] au8Data;
    }
}
