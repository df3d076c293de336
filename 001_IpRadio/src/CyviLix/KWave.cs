/*
 * Builds, parses and writes RIFF/WAVE headers for PCM audio. KWaveHeader keeps the header as three
 * byte segments: the 12-byte RIFF chunk, the fmt chunk with its own 8-byte header, and the 8-byte
 * data chunk header. It keeps the two size fields in step with the data length. KWave pairs such a
 * header with an in-memory sample array to parse or export a complete wave image. KWaveFile writes
 * through KFile: it writes a header on create, tracks how many data bytes follow it, and rewrites
 * the header on close when that count has changed.
 */
using System;

namespace CyviLix
{
    public class KWaveHeader
    {
        /// <summary>
        /// Holds "RIFF", the size of everything after the first 8 bytes, and "WAVE".
        /// </summary>
        byte[] chunk = new byte[12];
        /// <summary>
        /// The fmt chunk including its 8-byte id and size header: 24 bytes from SetHeader, or 8
        /// plus the stored size from Parse. Null until one of these runs.
        /// </summary>
        byte[] subChunk1;
        byte[] subChunk2;
        /// <summary>
        /// Never assigned, so 0: the chunk id sits at the start of the input.
        /// </summary>
        readonly int offsetID;
        /// <summary>
        /// Each chunk starts with a 4-byte id followed by a 4-byte size, hence 8 bytes of header
        /// and a size field at offset 4.
        /// </summary>
        readonly int HeaderSize = 8;
        readonly int offsetSize = 4;
        readonly int offsetFormat = 8;

        public void Create(short numChannels, int SampleRate, short bitsPerSample, int dataLength)
        {
        }

        /// <summary>
        /// On rejected input it returns false and keeps the previous segments; on success all three
        /// segments are replaced by copies taken from bytes.
        /// </summary>
        public bool Parse(byte[] bytes)
        {
            bool ret = false;

            // Header 검증
            if (bytes == null)
            {
                DBG.MSG("KWaveHeader.Parse - invalid parameter\n");
            }
            else if (bytes.Length <= chunk.Length)
            {
                DBG.MSG("KWaveHeader.Parse - invalid data\n");
            }
            else if ((bytes[offsetID] != Convert.ToByte('R')) &&
                     (bytes[offsetID + 1] != Convert.ToByte('I')) &&
                     (bytes[offsetID + 2] != Convert.ToByte('F')) &&
                     (bytes[offsetID + 3] != Convert.ToByte('F')))
            {
                DBG.MSG("KWaveHeader.Parse - invalid ChunkID\n");
            }
            else if ((bytes[offsetFormat] != Convert.ToByte('W')) &&
                     (bytes[offsetFormat + 1] != Convert.ToByte('A')) &&
                     (bytes[offsetFormat + 2] != Convert.ToByte('V')) &&
                     (bytes[offsetFormat + 3] != Convert.ToByte('E')))
            {
                DBG.MSG("KWaveHeader.Parse - invalid Format\n");
            }
            else
            {
                // The fmt size is read at 12 + 4 = 16. For a PCM file with fmt size 16, subChunk1
                // is 24 bytes, the data header sits at bytes 36 to 43, and the header length is
                // 44.
                int subChunk1Size = KBytes.GetByteInt32L(bytes, chunk.Length + offsetSize);
                subChunk1 = new byte[HeaderSize + subChunk1Size];       // "fmt "
                // The data header is taken directly after the fmt chunk, so input must have that
                // layout and be long enough to hold both headers, or BlockCopy throws.
                subChunk2 = new byte[HeaderSize];       // "data"

                // RIFF Header 
                Buffer.BlockCopy(bytes, 0, chunk, 0, chunk.Length);
                // fmt Chunk
                Buffer.BlockCopy(bytes, chunk.Length, subChunk1, 0, subChunk1.Length);
                // data Chunk header
                Buffer.BlockCopy(bytes, chunk.Length + subChunk1.Length, subChunk2, 0, subChunk2.Length);

                // The RIFF size is recomputed from the parts: 4 for "WAVE" + 24 + 8 + data length.
                // With 16000 data bytes that gives 16036.
                KBytes.SetByteInt32L(chunk, offsetSize, 4 + subChunk1.Length + subChunk2.Length + GetDataLength());
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Does nothing before Parse or SetHeader has created the data header.
        /// </summary>
        public void SetDataLength(int length)
        {
            if (subChunk2 != null)
            {
                KBytes.SetByteInt32L(subChunk2, offsetSize, length);
                // 36 is 4 for "WAVE" plus the 24 fmt bytes and 8 data-header bytes that SetHeader
                // produces.
                KBytes.SetByteInt32L(chunk, offsetSize, 36 + length);
            }
        }

        public int GetDataLength()
        {
            if(subChunk2 == null)
            {
                return 0;
            }

            // This is the size stored in the data header, that is, the length the header claims
            // rather than the bytes actually present.
            return KBytes.GetByteInt32L(subChunk2, offsetSize);
        }

        /// <summary>
        /// After SetHeader this is always 12 + 24 + 8 = 44.
        /// </summary>
        public int GetHeaderLength()
        {
            if (subChunk1 == null || subChunk2 == null)
            {
                return 0;
            }

            return chunk.Length + subChunk1.Length + subChunk2.Length;
        }

        public void SetHeader(short numChannels, int SampleRate, short bitsPerSample, int dataLength)
        {
            // Both sub-chunks are replaced, so any fmt chunk parsed earlier is dropped and the
            // header becomes 44 bytes.
            subChunk1 = new byte[16 + HeaderSize];
            subChunk2 = new byte[HeaderSize];

            // Chunk
            // [0-3] "RIFF"
            // [4-7] (36 + SubChunk2Size)
            // [8-11] "WAVE"
            chunk[0] = Convert.ToByte('R');
            chunk[1] = Convert.ToByte('I');
            chunk[2] = Convert.ToByte('F');
            chunk[3] = Convert.ToByte('F');
            KBytes.SetByteInt32L(chunk, offsetSize, 36 + dataLength);
            chunk[8] = Convert.ToByte('W');
            chunk[9] = Convert.ToByte('A');
            chunk[10] = Convert.ToByte('V');
            chunk[11] = Convert.ToByte('E');

            // subChunk1
            // [0-3] "fmt "
            // [4-7:] Subchunk1Size       // "fmt " header 제외
            // [8-9:] AudioFormat       // PCM:1
            // [10-11:] NumChannels        // Monauaral:1, Stereo:2
            // [12-15:] SampleRate
            // [16-19:] ByteRate          // = SampleRate * NumChannels * BitsPerSample / 8
            // [20-21:] BlockAlign        // = NumChannels * BitsPerSample / 8
            // [22-23:] BitsPerSample
            subChunk1[0] = Convert.ToByte('f');
            subChunk1[1] = Convert.ToByte('m');
            subChunk1[2] = Convert.ToByte('t');
            subChunk1[3] = Convert.ToByte(' ');
            KBytes.SetByteInt32L(subChunk1, offsetSize, 16);     // // "fmt " header 제외 
            KBytes.SetByteInt16L(subChunk1, 8, 1);
            KBytes.SetByteInt16L(subChunk1, 10, numChannels);
            KBytes.SetByteInt32L(subChunk1, 12, SampleRate);
            // For mono, 8000 Hz, 16 bits: ByteRate is 16 * 8000 * 1 / 8 = 16000 and BlockAlign is
            // 1 * 16 / 8 = 2.
            KBytes.SetByteInt32L(subChunk1, 16, bitsPerSample * SampleRate * numChannels / 8);
            KBytes.SetByteInt16L(subChunk1, 20, (short)(numChannels * bitsPerSample / 8));
            KBytes.SetByteInt16L(subChunk1, 22, bitsPerSample);


            // subChunk2
            // [0-3] "data"
            // [4-7] SubChunk2Size
            subChunk2[0] = Convert.ToByte('d');
            subChunk2[1] = Convert.ToByte('a');
            subChunk2[2] = Convert.ToByte('t');
            subChunk2[3] = Convert.ToByte('a');
            KBytes.SetByteInt32L(subChunk2, offsetSize, dataLength);
        }

        /// <summary>
        /// Needs SetHeader or Parse to have run first, because subChunk1 and subChunk2 start out
        /// null.
        /// </summary>
        public byte[] ExportHeader()
        {
            byte[] buff = new byte[chunk.Length + subChunk1.Length + subChunk2.Length];

            // RIFF Header 
            Buffer.BlockCopy(chunk, 0, buff, 0, chunk.Length);
            // fmt Chunk
            Buffer.BlockCopy(subChunk1, 0, buff, chunk.Length, subChunk1.Length);
            // data chunk header
            Buffer.BlockCopy(subChunk2, 0, buff, chunk.Length + subChunk1.Length, subChunk2.Length);

            return buff;
        }
    }

    public class KWave
    {
        /// <summary>
        /// Sample bytes without the header; null until Parse or SetData runs.
        /// </summary>
        byte[] data;

        KWaveHeader header = new KWaveHeader();

        public bool Parse(byte[] bytes)
        {
            bool ret = false;
            ret = header.Parse(bytes);
            if (ret)
            {
                // The header's claimed length decides the copy: a 44-byte header claiming 1000
                // bytes needs input of at least 1044 bytes, or BlockCopy throws out of this
                // method.
                int length = header.GetDataLength();
                // 데이타 복사
                data = new byte[length];
                Buffer.BlockCopy(bytes, header.GetHeaderLength(), data, 0, length);

                ret = true;
            }

            return ret;
        }

        public int GetDataLength()
        {
            int len = 0;

            if (data == null)
            {
                DBG.MSG("KWave.GetDataLength - data not found\n");
            }
            else
            {
                len = data.Length;
            }

            return len;
        }

        /// <summary>
        /// Returns the internal array itself, so the caller's changes alter this object's data.
        /// </summary>
        public byte[] GetData()
        {
            return data;
        }

        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="bytes">format을 제외한 PCM data</param>
        /// <param name="numChannels">Monaural:1, Stereo:2</param>
        /// <param name="SampleRate">Sampling Rate[Hz] CD:44.1Khz</param>
        /// <param name="bitsPerSample">bitsPerSample:8, 16, 24, 32 bit</param>
        public void SetData(byte[] bytes, int offset, int count, short numChannels, int SampleRate, short bitsPerSample)
        {
            // The header is built with count as its data length, so header and data array agree.
            header.SetHeader(numChannels, SampleRate, bitsPerSample, count);
            data = new byte[count];
            Buffer.BlockCopy(bytes, offset, data, 0, count);
        }
       
        /// <summary>
        /// Needs Parse or SetData first; after SetData the result is 44 + count bytes long.
        /// </summary>
        public byte[] ExportWaveData()
        {
            byte[] buff;
            byte[] header_bytes = header.ExportHeader();
            

            buff = new byte[header_bytes.Length + data.Length];

            Buffer.BlockCopy(header_bytes, 0, buff, 0, header_bytes.Length);
            Buffer.BlockCopy(data, 0, buff, header_bytes.Length, data.Length);

            return buff;
        }
    }


    public class KWaveFile : KFile
    {
        KWaveHeader header = new KWaveHeader();
        /// <summary>
        /// File offset where samples start, taken from the header length: 44 after CreateFile.
        /// </summary>
        int dataPosition;
        /// <summary>
        /// Number of sample bytes, set by Write to the current position minus dataPosition.
        /// </summary>
        int dataSize;
        /// <summary>
        /// Data size when the file was created or opened; CloseFile rewrites the header only if
        /// dataSize differs from it.
        /// </summary>
        int orgDataSize;

        public override bool CreateFile(string path)
        {
            return CreateFile(path, 1, 8000, 16);
        }

        /// <summary>
        /// Create File (Header 생성)
        /// </summary>
        /// <param name="path"></param>
        /// <param name="numChannels"></param>
        /// <param name="SampleRate"></param>
        /// <param name="bitsPerSample"></param>
        /// <returns></returns>
        public bool CreateFile(string path, short numChannels, int SampleRate, short bitsPerSample)
        {
            bool ret = false;
            DBG.MSG("KWaveFile.CreateFile - {0}\n", path);

            // 기존에 파일이 Open 되어 있으면 Close
            CloseFile();

            // SetFormat has to follow base.CreateFile because it does nothing while no file is
            // open.
            if (base.CreateFile(path))
            {
                SetFormat(numChannels, SampleRate, bitsPerSample);
                byte[] header_bytes = header.ExportHeader();
                // The header goes through the overridden Write, which may change dataSize based on
                // the previous dataPosition, so both counters are reset right after.
                Write(header_bytes, 0, header_bytes.Length);
                SetLength(header_bytes.Length);
                dataSize = 0;
                orgDataSize = 0;

                dataPosition = header.GetHeaderLength();
                base.Seek(dataPosition, System.IO.SeekOrigin.Begin);
                ret = true;
            }

            if (!ret)
            {
                CloseFile();
            }

            return ret;
        }

        /// <summary>
        /// 기존에 파일이 Open 되어 있으면 Close
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool OpenFile(string path)
        {
            bool ret = false;
            byte[] buffer = new byte[128];
            DBG.MSG("KWaveFile.OpenFile - {0}\n", path);

            // 기존에 파일이 Open 되어 있으면 Close
            CloseFile();

            if (base.OpenFile(path))
            {
                // 44 is the size of a minimal PCM header. Only the first 128 bytes are parsed, so
                // the fmt and data headers must lie within them.
                if (base.GetLength() >= 44)
                {
                    if (base.Read(buffer, 0, buffer.Length) >= 44)
                    {
                        if (header.Parse(buffer))
                        {
                            dataSize = header.GetDataLength();
                            // Setting orgDataSize equal to dataSize keeps CloseFile from touching
                            // the header when nothing was written.
                            orgDataSize = dataSize;
                            dataPosition = header.GetHeaderLength();
                            // Later writes start at the first sample and overwrite the existing
                            // data; dataSize then follows the end of the last write.
                            base.Seek(dataPosition, System.IO.SeekOrigin.Begin);
                            ret = true;
                        }
                    }
                }
            }

            if (!ret)
            {
                CloseFile();
            }

            return ret;
        }

        public override bool CloseFile()
        {
            DBG.MSG("KWaveFile.CloseFile - \n");

            // Data에 변화가 있으면 Header update
            if (IsOpen() && dataSize != orgDataSize)
            {
                Seek(0, System.IO.SeekOrigin.Begin);
                header.SetDataLength(dataSize);
                byte[] header_bytes = header.ExportHeader();
                // Going through the overridden Write here does not disturb dataSize, which changes
                // only when the position passes dataPosition, and a header ending at dataPosition
                // does not.
                Write(header_bytes, 0, header_bytes.Length);
            }

            dataSize = 0;
            orgDataSize = 0;

            return base.CloseFile();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (IsOpen())
            {
                base.Write(buffer, offset, count);
                // After CreateFile, dataPosition is 44; writing 320 bytes leaves the position at
                // 364, so dataSize becomes 320. A write ending at or before dataPosition leaves it
                // unchanged.
                if (GetPosition() > dataPosition)
                {
                    dataSize = (int)(GetPosition() - dataPosition);
                }
            }
        }

        /// <summary>
        /// Header의 Format 범위에서만 변경 가능
        /// </summary>
        /// <param name="numChannels"></param>
        /// <param name="SampleRate"></param>
        /// <param name="bitsPerSample"></param>
        public void SetFormat(short numChannels, int SampleRate, short bitsPerSample)
        {
            // Only the in-memory header changes. It reaches the file in CreateFile, or when
            // CloseFile rewrites the header because dataSize has changed.
            if (IsOpen())
            {
                header.SetHeader(numChannels, SampleRate, bitsPerSample, dataSize);
            }
        }

        public int GetDataLength()
        {
            return dataSize;
        }
    }

}
