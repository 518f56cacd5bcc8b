using System;

namespace Ralnevan.Communication.Protocol
{

    /// <summary>
    /// Генератор контрольной суммы CRC16/CCITT.
    /// </summary>
    public class Crc16
    {

        // Порождающий полином CRC16/CCITT (0x1021) в отражённой записи, как того требует сдвиг вправо.
        private const UInt16 polynomial = 0x8408;

        // Таблица генератора контрольной суммы.
        private UInt16[] table = new UInt16[256];

        /// <summary>
        /// Конструктор. Реализуется вычисление таблицы контрольной суммы.
        /// </summary>
        public Crc16() {
            // Each entry is the CRC of the single byte i, processed low bit first: eight right
            // shifts, XOR-ing the reflected polynomial whenever the low bit of value ^ temp is set.
            UInt16 value;
            UInt16 temp;
            // Генерируем таблицу.
            for (UInt16 i = 0; i < table.Length; ++i) {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j) {
                    if (((value ^ temp) & 0x0001) != 0) {
                        value = (UInt16) ((value >> 1) ^ polynomial);
                    } else {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            } // for
        } // Crc16

        /// <summary>
        /// Вычисление значения CRC16/CCITT для массива байт.
        /// </summary>
        /// <param name="bytes">Массив байт.</param>
        /// <returns>Значение CRC16/CCITT.</returns>
        public int ComputeChecksum(byte[] bytes) {
            // Starts from zero, so an empty array returns 0; a null array throws.
            int crc = 0;
            for (int i = 0; i < bytes.Length; ++i) {
                // The table is indexed by the low byte of the running CRC XOR the next input byte.
                byte index = (byte) (crc ^ bytes[i]);
                crc = (ushort) ((crc >> 8) ^ table[index]);
            }
            return crc;
        } // ComputeChecksum

        /// <summary>
        /// Вычисление значения CRC16/CCITT для массива байт.
        /// </summary>
        /// <param name="bytes">Массив байт.</param>
        /// <returns>Массив байт (два байта) со значением CRC16/CCITT.
        /// Первый байт - старший.</returns>
        public byte[] ComputeChecksumBytes(byte[] bytes) {
            // The result always fits in 16 bits because ComputeChecksum casts to ushort each step.
            int checksum = ComputeChecksum(bytes);
            byte[] ba = new byte[2];
            // High byte first: a checksum of 0x1234 gives {0x12, 0x34}.
            ba[0] = (byte) (checksum >> 8);
            ba[1] = (byte) (checksum & 0xff);
            return ba;
        } // ComputeChecksumBytes

    } // Crc16 class

} // namespace 
