/*
 * Packs licensing fields into a 12-byte (96-bit) map and converts that map to and from a text
 * activation code. Each public property reads or writes a fixed run of bits through getProperty
 * and setProperty, which start at a given bit and carry on into the next byte as needed. ToString
 * passes the map through SsCryptgram.Scramble, and then Encode turns every 5 bits into one
 * character of a 32-character alphabet. The string constructor runs the other way: Decode, then
 * Scramble, and the result becomes the map; BaseCheck then decides Enabled. All instances share
 * one static SsCryptgram.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Sealed
{
    public sealed class SsActivationCode
    {
        #region データ定義
        /// <summary>
        /// 現在の開発バージョン
        /// </summary>
        public const int CURRENT_VER_MAJOR = 1;
        /// <summary>
        /// BaseCheck does not compare VerMajor or VerMinor with these constants; it only requires
        /// VerMajor to be at least 1 and VerMinor not to be negative.
        /// </summary>
        public const int CURRENT_VER_MINOR = 0;
        
        /// <summary>
        /// 認証コードバイト配列
        /// </summary>
        private byte[] CodeMap = new byte[12]; //※総ビット数は96ビット

        /// <summary>
        /// Holds the same byte index, first bit and width that getProperty and setProperty take as
        /// pos, start_bit and bit_size; bit 0 is the least significant bit of a byte.
        /// </summary>
        public class BitDefinition
        {
            public int CharIndex;  //どのバイトに
            public int Startbit;   //何番目のビットから
            public int BitLength;  //いくつ分

            public BitDefinition(int index, int start, int length)
            {
                CharIndex = index;
                Startbit = start;
                BitLength = length;
            }
        }

        /// <summary>
        /// 認証コードが有効かどうか
        /// </summary>
        public bool Enabled { 
            // Only the string constructor sets this, from Analyze, so an instance made with the
            // parameterless constructor stays false.
            get;
            private set;
        }

        /// <summary>
        /// OEM ID
        /// </summary>
        public uint OemId { 
            get {
                // All 8 bits of byte 0 form the low part and bits 0–1 of byte 1 the top two bits,
                // giving values 0 to 1023.
                return getProperty(CodeMap, 0, 0, 10);
            }
            private set {
                setProperty(CodeMap, 0, 0, 10, value);
            }
        }

        /// <summary>
        /// 製品ID
        /// </summary>
        public uint ProductId { 
            get {
                // Starts right after OemId: the six bits 2–7 of byte 1 plus bits 0–3 of byte 2
                // give 10 bits.
                return getProperty(CodeMap, 1, 2, 10);
            }
            private set {
                setProperty(CodeMap, 1, 2, 10, value);
            }
            
        }
        /// <summary>
        /// シグネチャ
        /// </summary>
        public int Signature { 
            get {
                // The high nibble of byte 2 followed by the low nibble of byte 3; BaseCheck
                // rejects any map where this is not 83.
                return (int)getProperty(CodeMap, 2, 4, 8);
            }
            private set {
                setProperty(CodeMap, 2, 4, 8, (uint)value);
            }

        }

        /// <summary>
        /// 契約ID
        /// </summary>
        public uint ContractId { 
            get {
                // 27 bits: bits 4–7 of byte 3 (4), all of bytes 4 and 5 (16), and bits 0–6 of byte
                // 6 (7); mailLockValue masks its result to this same width.
                return getProperty(CodeMap, 3, 4, 27);
            }
            private set {
                setProperty(CodeMap, 3, 4, 27, value);
            }
            
        }

        /// <summary>
        /// テスト用かどうか。
        /// </summary>
        public bool Trial { 
            get {
                // The top bit of byte 6, the one bit left after ContractId.
                return getProperty(CodeMap, 6, 7, 1) != 0;
            }
            private set {
                setProperty(CodeMap, 6, 7, 1, (uint)(value ? 1 : 0));
            }
            
        }

        /// <summary>
        /// ソフトウェアメジャーバージョン
        /// </summary>
        public int VerMajor { 
            get {
                // The low nibble of byte 7, so 0–15; BaseCheck requires it to be at least 1.
                return (int)getProperty(CodeMap, 7, 0, 4);
            }
            private set {
                setProperty(CodeMap, 7, 0, 4, (uint)value);
            }
            
        }
        /// <summary>
        /// ソフトウェアマイナーバージョン
        /// </summary>
        public int VerMinor { 
            get {
                // The high nibble of byte 7, so 0–15.
                return (int)getProperty(CodeMap, 7, 4, 4);
            }
            private set {
                setProperty(CodeMap, 7, 4, 4, (uint)value);
            }
            
        }

        /// <summary>
        /// 認証コード発行年
        /// </summary>
        public int PublishedYear { 
            get {
                // All of byte 8 plus the low nibble of byte 9 make 12 bits, so at most 4095;
                // checkDate then holds it to the DateTime year range.
                return (int)getProperty(CodeMap, 8, 0, 12);
            }
            private set {
                setProperty(CodeMap, 8, 0, 12, (uint)value);
            }
            
        }
        /// <summary>
        /// 認証コード発行月
        /// </summary>
        public int PublishedMonth { 
            get {
                // The high nibble of byte 9, so 0–15; BaseCheck rejects 0 and anything above 12.
                return (int)getProperty(CodeMap, 9, 4, 4);
            }
            private set {
                setProperty(CodeMap, 9, 4, 4, (uint)value);
            }
            
        }
        /// <summary>
        /// 認証コード発行日
        /// </summary>
        public int PublishedDay { 
            get {
                // Bits 0–4 of byte 10, so 0–31; checkDate compares it with the length of the
                // month.
                return (int)getProperty(CodeMap, 10, 0, 5);
            }
            private set {
                setProperty(CodeMap, 10, 0, 5, (uint)value);
            }
            
        }

        /// <summary>
        /// ライセンスターゲット種別
        /// </summary>
        public ELicenseTarget LicenseTarget
        { 
            get {
                // Bits 5–6 of byte 10; two bits hold exactly the four ELicenseTarget values 0–3.
                // NoConnect and DateMode read these same two bits one at a time.
                return (ELicenseTarget)getProperty(CodeMap, 10, 5, 2);
            }
            private set {
                setProperty(CodeMap, 10, 5, 2, (uint)value);
            }
            
        }
        /// <summary>
        /// ライセンスサーバ確認不要キー
        /// </summary>
        public bool NoConnect {
            get {
                // Bit 5 of byte 10, which is also the low bit of the LicenseTarget field.
                return getProperty(CodeMap, 10, 5, 1) != 0;
            }
            private set {
                setProperty(CodeMap, 10, 5, 1, (uint)(value ? 1 : 0));
            }
            
        }

        /// <summary>
        /// NoneConnectの種別
        /// </summary>
        public bool DateMode { 
            get {
                // Bit 6 of byte 10, which is also the high bit of the LicenseTarget field.
                return getProperty(CodeMap, 10, 6, 1) != 0;
            }
            private set {
                setProperty(CodeMap, 10, 6, 1, (uint)(value ? 1 : 0));
            }
            
        }

        /// <summary>
        /// 契約情報項目の有効無効
        /// </summary>
        public bool IsContract { 
            get {
                // The top bit of byte 10, the last field before the checksum byte.
                return getProperty(CodeMap, 10, 7, 1) != 0;
            }
            private set {
                setProperty(CodeMap, 10, 7, 1, (uint)(value ? 1 : 0));
            }
        }

        /// <summary>
        /// チェックサム
        /// </summary>
        public byte CheckSum { 
            get {
                // All of byte 11; BaseCheck compares it with calcCheckSum, the XOR of bytes 0–10.
                return  (byte)getProperty(CodeMap, 11, 0, 8);
            }
            private set {
                setProperty(CodeMap, 11, 0, 8, value);
            }
        }
        #endregion

        #region コード定義
        /// <summary>
        /// ライセンスターゲット
        /// </summary>
        public enum ELicenseTarget : int
        {
            /// <summary>
            /// ET_CPU_MOTHERBOARD_KEY
            /// </summary>
            ELT_CNMK,

            /// <summary>
            /// ET_NIC_MOTHERBOARD_KEY
            /// </summary>
            ELT_NCMK,

            /// <summary>
            /// ET_CPU_NIC_LOCAL_MACHINE
            /// </summary>
            ELT_CNLM,

            /// <summary>
            /// ET_NIC_LOCAL_MACHINE
            /// </summary>
            ELT_NCLM
        }
        #endregion

        #region イニシャル
        /// <summary>
        /// クリスタグラファ
        /// </summary>
        private static SsCryptgram Crypter = new SsCryptgram();

        /// <summary>
        /// 作成された認証コード番の初期化。
        /// </summary>
        public SsActivationCode() { }

        /// <summary>
        /// 認証コードを解析して初期化する。
        /// </summary>
        /// <param name="activation_code">analyze target.</param>
        public SsActivationCode(string activation_code)
        {
            // SsActivationCodeBuilder takes the text as given, and its PlaneText is what Analyze
            // decodes.
            SsActivationCodeBuilder sb = new SsActivationCodeBuilder(activation_code);
            
            // Analyze catches every exception, so a malformed code gives an object with Enabled
            // false rather than a thrown exception.
            this.Enabled = this.Analyze(sb.PlaneText);
        }
        #endregion

        #region メソッド
        /// <summary>
        /// 認証コードをメインの値から作成。
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string strCryptgram = "";
            // Scramble returns a new array, so CodeMap itself stays unchanged; the 12-byte map is
            // three 4-byte blocks with no leftover bytes.
            byte[] vector = Crypter.Scramble(CodeMap);
            {
                // Encode returns false only for an empty array. The 12 scrambled bytes give
                // EncodeRequire(12) = 20 characters.
                if (!Crypter.Encode(vector, ref strCryptgram)) return null;
            }
            // The 20-character cryptogram goes to SsActivationCodeBuilder, whose ToString output
            // is the returned code.
            SsActivationCodeBuilder sb = new SsActivationCodeBuilder(strCryptgram);
            return sb.ToString();
        }
        #endregion

        #region 認証コードから値へ
        /// <summary>
        /// 認証コードのバイナリデータから映射する。
        /// </summary>
        /// <param name="planeText">認証コードバイナリ本体</param>
        private bool Analyze(string planeText)
        {
            bool result = false;
            try
            {
                // Null or empty text leaves result false and CodeMap untouched.
                if (!string.IsNullOrEmpty(planeText))
                {
                    // DecodeRequire gives length * 5 / 8 bytes, so a 20-character code yields 12,
                    // the size of the map.
                    byte[] temp = new byte[Crypter.DecodeRequire(planeText.Length)];
                    // Decode fails if any character is outside NumCharacters.
                    if (!Crypter.Decode(planeText, ref temp)) return false;
                    // CodeMap is replaced by an array of the decoded length. An empty decode makes
                    // Scramble return null, after which getProperty reads every field as 0 and
                    // BaseCheck fails on the signature.
                    this.CodeMap = Crypter.Scramble(temp);
                    result = this.BaseCheck();
                }
            }
            catch (Exception) {
                // Any exception, such as reading a field past the end of a map shorter than 12
                // bytes, counts as an invalid code.
                return false;
            }
            return result;
        }

        /// <summary>
        /// チェックを行う。
        /// </summary>
        public bool BaseCheck()
        {
            // The checks stop at the first failure, so the checksum is only computed once the
            // signature and version have passed.
            if (this.Signature != 83) return false;
            if (VerMajor <= 0 || VerMinor < 0) return false;
            // Example: if bytes 0–10 are all zero except 0x12 and 0x34, byte 11 must be 0x12 ^
            // 0x34 = 0x26.
            int cheksum = this.calcCheckSum();
            if (this.CheckSum != cheksum) return false;
            //基準月
            if (PublishedMonth == 0 || 12 < PublishedMonth) return false;
            // checkDate relies on PublishedMonth already being between 1 and 12.
            if (!this.checkDate()) return false;
            return true;
        }
        #endregion

        #region 特殊なメソッド？
        /// <summary>
        /// メールアドレスからLOCK値を作り出す
        /// </summary>
        /// <param name="mail"></param>
        /// <returns></returns>
        public static uint mailLockValue(string mail)
        {
            uint result = 0;

            // A null or empty address gives 0.
            if (!string.IsNullOrEmpty(mail))
            {
                // Each character is shifted into the next byte lane of a 32-bit word, at 0, 8, 16,
                // then 24 bits and round again, and then added with wraparound.
                int shift = 0;
                // Lowercasing first makes addresses that differ only in case give the same value;
                // ToLower uses the current culture.
                string nameLower = mail.ToLower();
                for (int i = 0; i < nameLower.Length; i++)
                {
                    // A char is a 16-bit UTF-16 unit, so a non-ASCII character also reaches into
                    // the next lane.
                    uint c = nameLower[i];
                    c = c << (8 * shift);
                    result += c;
                    result = result & 0xFFFFFFFF;

                    shift = (shift + 1) % 4;
                }
            }
            // Example: "ab" gives 0x61 + (0x62 << 8) = 0x6261. The mask keeps the low 27 bits, the
            // width of ContractId.
            return (result & 0x7FFFFFF);
        }
        #endregion

        #region プライベートメソッド
        private bool checkDate()
        {
            try
            {
                int year = PublishedYear;
                int month = PublishedMonth;
                int day = PublishedDay;
                // DateTime years run from 1 to 9999, so a PublishedYear of 0 fails here.
                if (year < DateTime.MinValue.Year || DateTime.MaxValue.Year < year) return false;
                if (month < DateTime.MinValue.Month || DateTime.MaxValue.Month < month) return false;
                // Example: in a year not divisible by 4, month 2 gives 28, so day 29 fails; day 0
                // fails the lower bound of 1.
                int maxDay = DateTime.DaysInMonth(year, month);
                if (day < DateTime.MinValue.Day || maxDay < day) return false;
            }
            catch
            {
                // DaysInMonth throws on out-of-range arguments; the checks above rule these out,
                // and any exception still becomes false.
                return false;
            }
            return true;
        }

        /// <summary>
        /// チェックサム
        /// </summary>
        /// <returns></returns>
        private byte calcCheckSum()
        {
            byte sum = 0;
            // Only bytes 0–10 are included, because byte 11 holds the stored checksum.
            for (int i = 0; i < 11; i++)
            {
                sum = (byte)(sum ^ this.CodeMap[i]);
            }
            return sum;
        }

        /// <summary>
        /// 認証コードから値へ
        /// </summary>
        /// <param name="strmap"></param>
        /// <param name="pos"></param>
        /// <param name="start_bit"></param>
        /// <param name="bit_size"></param>
        /// <returns></returns>
        private uint getProperty(byte[] strmap, int pos, int start_bit, int bit_size)
        {
            uint ret = 0;
            // A null map gives 0 for every field.
            if (strmap != null)
            {
                //捕捉ビット
                uint ret_mask = 1;
                // bit_mask moves up through the current byte while ret_mask moves up through the
                // result, so the first bit read becomes bit 0 of the value.
                byte bit_mask = (byte)(1 << start_bit);
                while (0 < bit_size)
                {
                    if ((strmap[pos] & bit_mask) != 0)
                    {
                        ret |= ret_mask;
                    }

                    bit_mask = (byte)(bit_mask << 1);
                    // After bit 7 the byte cast turns the mask into 0, and reading goes on at bit
                    // 0 of the next byte. Example: OemId (pos 0, start 0, size 10) reads all of
                    // byte 0, then bits 0 and 1 of byte 1 as value bits 8 and 9.
                    if ((bit_mask & 0xFF) == 0)
                    {
                        bit_mask = 1;
                        pos++;
                    }
                    bit_size--;

                    ret_mask <<= 1;
                }
            }
            return ret;
        }
        /// <summary>
        /// 認証コード作成(値から認証コードへ)
        /// </summary>
        /// <param name="strmap"></param>
        /// <param name="pos"></param>
        /// <param name="start_bit"></param>
        /// <param name="bit_size"></param>
        /// <param name="value"></param>
        private void setProperty(byte[] strmap, int pos, int start_bit, int bit_size, uint value)
        {
            if (strmap != null)
            {
                byte bit_mask = (byte)(1 << start_bit);
                uint pos_mask = 1;
                //捕捉ビット
                while (0 < bit_size)
                {
                    byte str = strmap[pos];
                    // Only the 1 bits of value are ORed in; a 0 bit leaves the map bit as it was.
                    if ((value & pos_mask) != 0)
                    {
                        str |= bit_mask;
                    }
                    strmap[pos] = str;

                    bit_mask = (byte)(bit_mask << 1);
                    if ((bit_mask & 0xFF) == 0)
                    {
                        pos++;
                        bit_mask = 1;
                    }
                    bit_size--;
                    // Bits of value above bit_size are ignored. For example, VerMajor 17 (binary
                    // 10001) stores 1 in its 4-bit field.
                    pos_mask <<= 1;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// 認証コード暗号化
    /// </summary>
    public class SsCryptgram
    {
        #region シフトフィールド暗号化コードビット比較
        /// <summary>
        /// One step of Encode. Mask picks bits from the current byte, and Shift moves them, left
        /// for the first entry of a pair and right for the second. Add means the byte is used up
        /// and Encode moves on to the next one.
        /// </summary>
        class CShiftEncoder
        {
            public byte Mask;
            public int Shift;
            public bool Add;
            public CShiftEncoder(byte mask, int shift, bool add)
            {
                Mask = mask;
                Shift = shift;
                Add = add;
            }
        }

        /// <summary>
        /// One step of Decode. Mask picks bits of the current 5-bit character value, Left and Right
        /// place them in the output byte, and Add means the byte is complete.
        /// </summary>
        class CShiftDecoder
        {
             public byte Mask;
             public int Left;
             public int Right;
             public bool Add;
             public CShiftDecoder(byte mask, int left, int right, bool add)
            {
                Mask = mask;
                Left = left;
                Right = right;
                Add = add;
            }
         }
        #endregion

        #region データ定義
        /// <summary>
        /// 0～9,A,C-H,J-N,P-Y
        /// </summary>
        private const string NumCharacters = "0123456789ACDEFGHJKLMNPQRSTUVWXY";
        #endregion

        #region 初期化
        /// <summary>
        /// These lists are static but the instance constructor fills them, so each new SsCryptgram
        /// rebuilds the tables that all instances share.
        /// </summary>
        private static List<CShiftEncoder> ShiftEncoder;
        private static List<CShiftDecoder> ShiftDecoder;

        public SsCryptgram()
        {
            ShiftEncoder = new List<CShiftEncoder>();
            // Sixteen entries form eight pairs, one pair per output character. Eight characters
            // carry 40 bits, exactly five input bytes. First pair: nothing, then the top 5 bits of
            // byte 0 (mask 0xF8, shift 3). Second pair: the low 3 bits of byte 0 shifted left 2,
            // then the top 2 bits of byte 1 shifted right 6.
            ShiftEncoder.Add(new CShiftEncoder(0x00, 0, false));
            ShiftEncoder.Add(new CShiftEncoder(0xF8, 3, false));
            ShiftEncoder.Add(new CShiftEncoder(0x07, 2, true));
            ShiftEncoder.Add(new CShiftEncoder(0xC0, 6, false));
            ShiftEncoder.Add(new CShiftEncoder(0x00, 0, false));
            ShiftEncoder.Add(new CShiftEncoder(0x3E, 1, false));
            ShiftEncoder.Add(new CShiftEncoder(0x01, 4, true));
            ShiftEncoder.Add(new CShiftEncoder(0xF0, 4, false));
            ShiftEncoder.Add(new CShiftEncoder(0x0F, 1, true));
            ShiftEncoder.Add(new CShiftEncoder(0x80, 7, false));
            ShiftEncoder.Add(new CShiftEncoder(0x00, 0, false));
            ShiftEncoder.Add(new CShiftEncoder(0x7C, 2, false));
            ShiftEncoder.Add(new CShiftEncoder(0x03, 3, true));
            ShiftEncoder.Add(new CShiftEncoder(0xE0, 5, false));
            ShiftEncoder.Add(new CShiftEncoder(0x00, 0, false));
            ShiftEncoder.Add(new CShiftEncoder(0x1F, 0, true));

            ShiftDecoder = new List<CShiftDecoder>();
            // Twelve entries read eight characters into five bytes; an entry whose Mask has bit 0
            // set uses up its character. First byte: character 0 shifted left 3, then bits 4–2 of
            // character 1 shifted right 2, and Add stores the byte.
            ShiftDecoder.Add(new CShiftDecoder(0x1F, 3, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x1C, 0, 2, true));
            ShiftDecoder.Add(new CShiftDecoder(0x03, 6, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x1F, 1, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x10, 0, 4, true));
            ShiftDecoder.Add(new CShiftDecoder(0x0F, 4, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x1E, 0, 1, true));
            ShiftDecoder.Add(new CShiftDecoder(0x01, 7, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x1F, 2, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x18, 0, 3, true));
            ShiftDecoder.Add(new CShiftDecoder(0x07, 5, 0, false));
            ShiftDecoder.Add(new CShiftDecoder(0x1F, 0, 0, true));
        }
        #endregion
        #region 暗号化
        /// <summary>
        /// Bits are rounded up to whole 5-bit characters: 12 bytes give (96 + 4) / 5 = 20.
        /// </summary>
        public int EncodeRequire(int length) { return (length * 8 + 4) / 5; }
        /// <summary>
        /// sentenceをバイト列からクリスタグラムへ暗号化する
        /// </summary>
        /// <param name="sentence">平文サイズは5bitに揃っている必要がある。</param>
        /// <param name="cryptogram"></param>
        /// <returns></returns>
        public bool Encode(byte[] sentence, ref string cryptogram)
        {
            bool result = false;
            //5ビットシフトして
            int posBuffer = 0;
            int posEnvelop = 0;
            cryptogram = "";
            uint size = (uint)sentence.Length;
            int index = 0;
            // s I F E p A L poのような分散配置の辻褄を合わせる
            while (posEnvelop < size)
            {
                CShiftEncoder shiftSingle = ShiftEncoder[index];
                CShiftEncoder shitDouble = ShiftEncoder[index + 1];
                // The first entry of the pair takes the bits still unused in the current byte; if
                // its Add is set, that byte is finished and both positions move on.
                byte bufSingle = (byte)((sentence[posBuffer] & shiftSingle.Mask) << shiftSingle.Shift);
                if (shiftSingle.Add) { posBuffer++; posEnvelop++; }
                // Past the end of the input the second part is 0, which pads the last character
                // with zero bits.
                byte bufDouble = (posEnvelop < size) ? sentence[posBuffer] : (byte)0;
                bufDouble = (byte)(bufDouble & shitDouble.Mask);
                bufDouble >>= shitDouble.Shift;
                if (shitDouble.Add) { posBuffer++; posEnvelop++; }

                // The 5-bit value 0–31 indexes the 32-character NumCharacters alphabet.
                int charValue = (bufSingle | bufDouble)& 0x1F;
                char c = NumCharacters[charValue];
                cryptogram += c;
                result = true;
                // Moves two entries per character and wraps back after the eighth character.
                index = (index + 2) % ShiftEncoder.Count;
            }
            return result;
        }
        #endregion
        #region 復号化
        /// <summary>
        /// Only whole bytes count: 20 characters hold 100 bits, which is 12 bytes, and the 4 spare
        /// bits are dropped.
        /// </summary>
        public int DecodeRequire(int length) { return length * 5 / 8; }
        public bool Decode(string cryptogram, ref byte[] sentence)
        {
            // 復号化。
            int position_crypt = 0;
            int position_cryptgram = 0;
            byte buffer = 0x00;
            int  position_sentence = 0;
            int sizecrypt = this.DecodeRequire(cryptogram.Length);

            // The caller must supply at least this many bytes; any extra room is left as it was.
            if (sentence.Length < sizecrypt) return false;

            int index = 0;
            // The loop ends when the characters run out or sizecrypt bytes are written, so
            // trailing bits are never stored.
            while (position_cryptgram < cryptogram.Length
                && position_sentence < sizecrypt)
            {
                // 1文字を取り出す。
                char current = cryptogram[position_crypt];
                // IndexOf is case-sensitive, so a lowercase letter or any letter outside the
                // alphabet makes Decode fail.
                int NumberCharater = SsCryptgram.NumCharacters.IndexOf(current);

                // 暗号化文字違反。
                if (NumberCharater < 0) return false;

                CShiftDecoder Decrypto = ShiftDecoder[index];
                byte single = (byte)NumberCharater;
                //抜き取りビット範囲
                single = (byte)(single & Decrypto.Mask);

                //境界位置
                single = (byte)(single << Decrypto.Left);
                // The byte casts drop bits shifted past bit 7. For example, with Left 6 only bits
                // 0–1 of the character survive, as bits 6–7.
                single = (byte)(single >> Decrypto.Right);
                buffer |= single;

                // 捕捉ビットのに合わせて進める。
                if ((Decrypto.Mask & 0x01) != 0)
                {
                    position_crypt++;
                    position_cryptgram++;
                }
                // 捕捉ビットに合わせて平文作成。
                if (Decrypto.Add)
                {
                    sentence[position_sentence] = buffer;
                    position_sentence++;

                    // バッファ初期化。
                    buffer = 0x00;
                }

                // 暗号化変更分散位置へ。
                index = (index + 1) % ShiftDecoder.Count;
            }

            // An empty cryptogram writes nothing and still returns true.
            return true;
        }
        #endregion

        #region Scramble
 
        /// <summary>
        /// Every whole 4-byte block is changed as one 32-bit word, and any trailing 1–3 bytes are
        /// copied unchanged, into a new array of the same length. An empty input returns null.
        /// </summary>
        public byte[] Scramble(byte[] src)
        {
            if (src.Length == 0)
            {
                return null;
            }

            byte[] dst = new byte[src.Length];
            int block_size = 4;
            int i;
            uint val;
    
            int pos;
            int max;
            int op;
            int np;
    
            max = src.Length / block_size;
            pos = 0;
    
            op = 0;
            np = 0;
    
            for (i = 0; i < max; i++)
            {
                // src[pos] becomes the least significant byte of val and src[pos + 3] the most
                // significant.
                val = get_big_endian32(src, pos, block_size);
                // The product is computed as a long and cut back to 32 bits. Both multipliers are
                // odd, so each multiplication maps different words to different words.
                val = (uint)((val * 429262103L) & 0xFFFFFFFF);
                // These five swap steps exchange adjacent bits, then bit pairs, nibbles, bytes and
                // halves, which together reverse the bit order of the word.
                val = (UInt32)((val >> 1) & 0x55555555) | ((val & 0x55555555) << 1 );     
		        val &= 0xFFFFFFFF;
		        val = (UInt32)((val >> 2) & 0x33333333) | ((val & 0x33333333) << 2 );     
		        val &= 0xFFFFFFFF;
		        val = (UInt32)((val >> 4) & 0x0F0F0F0F) | ((val & 0x0F0F0F0F) << 4 );     
		        val &= 0xFFFFFFFF;
		        val = (UInt32)((val >> 8) & 0x00FF00FF) | ((val & 0x00FF00FF) << 8 );     
		        val &= 0xFFFFFFFF;
		        val = (val >> 16) | (val << 16);         
		        val &= 0xFFFFFFFF;
		        // This product can exceed the range of long; in the default unchecked context the
		        // wraparound still leaves the low 32 bits that the mask keeps.
		        val = (uint)((val * 3590029991L) & 0xFFFFFFFF);
		        // The word is written lowest byte first, the same byte order the read used.
		        set_little_endian32(dst, np, block_size, val);        

		        op += block_size;
		        np += block_size;
		        pos += block_size;
            }
            /* In case the total length is not divisible by 4. */
            for (; op < src.Length; op++, np++)
            {
                // Bytes after the last full block are copied as they are.
                var tmp = src[op];
                dst[np] = (byte)tmp;
            }
    
            return (dst);
        }

        private void set_little_endian32(byte[] str, int pos, int size, UInt32 value)
        {
            int i;
            
            for (i = 0; i < size; i++)
            {
                byte b = (byte)(value & 0xFF);
                str[pos + i] = (byte)b;
                value = value >> 8;
            }
        }

        private UInt32 get_big_endian32(byte[] src, int pos, int size)
        {
            UInt32 val = 0;
            int i;

            // The value is built from the last byte downward, so earlier bytes end up lower: bytes
            // 01 02 03 04 give 0x04030201.
            for (i = size - 1; 0 <= i; i--)
            {
                byte tmp = src[pos + i];
                val <<= 8;
                val |= (UInt32)tmp;    
            }
            return val;
        }
        #endregion
    }
}
