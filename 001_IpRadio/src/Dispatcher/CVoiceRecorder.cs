/*
 * Records received voice into WAV files named from rootFolder plus a history index, and plays them
 * back on request. CHistory tracks the recorded calls. One lock serializes recording and playback
 * calls from different threads. RecordStart closes the previous recording, and Record writes PCM
 * at unity gain only while a file is open. Play fills a caller's buffer from the open file and
 * pads it with zeros.
 */
using System;
using System.Collections.Generic;
using CyviLix;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// 受信音声の録音と再生。録音は rootFolder に履歴番号の WAV ファイル (8kHz 16bit モノラル) で保存する
	/// </summary>
	public class CVoiceRecorder
	{
		/// <summary>
		/// Read only by the constructor; changing it later does not affect the history limit.
		/// </summary>
		public int maxRecordCount = 20;

		private readonly string rootFolder;
		private readonly CHistory history;
		private readonly object lockObj = new object();
		private KWaveFile recordFile;
		private KWaveFile playFile;

		public CVoiceRecorder(string rootFolder)
		{
			this.rootFolder = rootFolder;
			history = new CHistory(rootFolder);
			history.SetMaxCount(maxRecordCount);
		}

		public void Initialize()
		{
			history.Initialize();
		}

		public CHistory GetHistory()
		{
			return history;
		}

		private string WaveFileName(int index)
		{
			// Plain concatenation, so rootFolder must end with a separator: "rec/" and 3 give
			// "rec/3.wav".
			return rootFolder + index.ToString() + ".wav";
		}

		public void RecordStart(CCallInfo callInfo)
		{
			lock (lockObj)
			{
				RecordStop();
				recordFile = new KWaveFile();
				// The file name comes from GetCurrentIndex before AddEntry is called.
				if (!recordFile.CreateFile(WaveFileName(history.GetCurrentIndex())))
				{
					DBG.MSG("CVoiceRecorder.RecordStart - CreateFile failed\n");
					recordFile = null;
					return;
				}
				// An entry is added only when the file was created.
				history.AddEntry(callInfo);
			}
		}

		public void Record(CVoice voice)
		{
			lock (lockObj)
			{
				byte[] pcm = voice.Get(CVoice.Type.Pcm, 1.0);
				// With no open file the block is converted and then dropped.
				recordFile?.Write(pcm, 0, pcm.Length);
			}
		}

		public void RecordStop()
		{
			lock (lockObj)
			{
				recordFile?.CloseFile();
				recordFile = null;
			}
		}

		public bool IsRecording()
		{
			// Read without the lock; the answer can change right after it returns.
			return recordFile != null;
		}

		public void RecordClear()
		{
			lock (lockObj)
			{
				RecordStop();
				PlayStop();
				// Deletes every .wav under rootFolder, including files with no history entry.
				foreach (string path in KFile.GetFileNames(rootFolder + "*.wav"))
				{
					KFile.DeleteFile(path);
				}
				history.ClearHistory();
			}
		}

		/// <summary>録音履歴 entry の再生を開始する</summary>
		public bool PlayStart(CHistoryEntry entry)
		{
			lock (lockObj)
			{
				PlayStop();
				// Entries are matched by reference, and the key gives the file index; an entry not
				// in the history leaves playFile null and returns false.
				foreach (KeyValuePair<int, CHistoryEntry> item in history.GetHistoryDic())
				{
					if (item.Value == entry)
					{
						playFile = new KWaveFile();
						// A missing or unopenable file makes PlayStart return false.
						if (!playFile.OpenFile(WaveFileName(item.Key)))
						{
							playFile = null;
						}
					}
				}
				return playFile != null;
			}
		}

		public bool IsPlaying()
		{
			return playFile != null;
		}

		/// <summary>次の PCM を buffer に読み出す。終わりなら false</summary>
		public bool Play(byte[] buffer, int length)
		{
			lock (lockObj)
			{
				int count = playFile?.Read(buffer, 0, length) ?? 0;
				// The unread tail is zeroed so a short last block plays silence. With no file open
				// the whole buffer is cleared. Reaching the end does not close the file; IsPlaying
				// stays true until PlayStop.
				Array.Clear(buffer, count, length - count);
				return count > 0;
			}
		}

		public void PlayStop()
		{
			lock (lockObj)
			{
				playFile?.CloseFile();
				playFile = null;
			}
		}
	}
}
