/*
 * Holds the application's named settings, each an item whose value comes from KSettings and falls
 * back to a default. Items with a choice list store a fixed token such as "Group"; Get and
 * GetArray turn tokens into display text through string resources, and Set turns display text back
 * into tokens. Set writes through to KSettings only when the value's text changes.
 */
using System;
using System.Text;
using System.Collections.Generic;
using CyviLix;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// Settingsクラス
	/// </summary>
	public class CSettings
	{
		 /// <summary>
		/// 各種データファイル
		/// </summary>
		private Dictionary<Name, CSettingsItem> values = new Dictionary<Name, CSettingsItem>();

		/// <summary>
		/// データ・コンフィグファイル名
		/// </summary>
		public enum Name
		{
			dest_ip,
			src_port,
			src_id,
			dst_id,
			call_type,
			hands_free_sw,
			ptt_toggle_sw,
			recording_sw,
			bluetooth_headset_sw,
			no_service_tone,

			voice,
			microphone,
			touch_beep,
			ringer_setting,
			ringer_tone,
			ptt_on_volume,
			ptt_on_tone,
			ptt_off_volume,
			ptt_off_tone,
			call_init_vib_pattern,
			message_ringer_setting,
			message_ringer_tone,
			message_vib_pattern,
			other_ringer_setting,
			other_ringer_tone,

			master_release,
			talkgroup,
			telnumber,
			auth_server,
			auth_username,
			login_restriction,
			output_mode,
			output_delay,
			vox_sw,
			vox_level,
			account_sw,
		}
		public enum OutputMode
		{
			voip,
			normal,
			auto,
			/// <summary>
			/// def is another name for auto and shares its underlying value.
			/// </summary>
			def = auto,
		}
		public CSettings()
		{
			// Each name may be added only once, because Dictionary.Add throws on a duplicate key;
			// only names added here can be read or set later, since the indexer throws
			// KeyNotFoundException for others.
			AddValue(Name.dest_ip, "");
			AddValue(Name.src_port, "41000");
			AddValue(Name.src_id, "1");
			AddValue(Name.dst_id, "1");
			AddValue(Name.call_type, "Individual", new object[]{ "Group", "Individual", "All", "Tel" });
			AddValue(Name.hands_free_sw, true);
			AddValue(Name.ptt_toggle_sw, false);
			AddValue(Name.recording_sw, false);
			AddValue(Name.bluetooth_headset_sw, true);

			AddValue(Name.voice, 1.0);
			AddValue(Name.microphone, 1.0);
			AddValue(Name.ringer_setting, 0.0);
			AddValue(Name.ringer_tone, "Tone1", new object[]{ "Tone1", "Tone2", "Tone3" });
			AddValue(Name.call_init_vib_pattern, "OFF", new object[]{ "OFF", "Pattern1", "Pattern2", "Pattern3" });
			AddValue(Name.ptt_on_volume, 0.0);
			AddValue(Name.ptt_on_tone, "Tone1", new object[]{ "Tone1", "Tone2", "Tone3" });
			AddValue(Name.ptt_off_volume, 0.0);
			AddValue(Name.ptt_off_tone, "Tone2", new object[]{ "Tone1", "Tone2", "Tone3" });
			AddValue(Name.message_ringer_setting, 1.0);
			AddValue(Name.message_ringer_tone, "Tone1", new object[]{ "Tone1", "Tone2", "Tone3" });
			AddValue(Name.message_vib_pattern, "Pattern1", new object[]{ "OFF", "Pattern1", "Pattern2", "Pattern3" });
			AddValue(Name.other_ringer_setting, 1.0);
			AddValue(Name.other_ringer_tone, "Error1", new object[]{ "Error1", "Error2" });

			AddValue(Name.master_release, false);
			AddValue(Name.talkgroup, "0");
			AddValue(Name.telnumber, "");
			AddValue(Name.auth_server, "");
			AddValue(Name.auth_username, "");
			AddValue(Name.login_restriction, DateTime.MinValue.ToString());
			AddValue(Name.output_mode, nameof(OutputMode.auto), new object[]{ nameof(OutputMode.voip), nameof(OutputMode.normal), nameof(OutputMode.auto) });
			AddValue(Name.output_delay, "1200", new object[]
			{
				"100", "200", "300", "400", "500", "600", "700", "800", "900", "1000", "1100",
				"1200", "1300", "1400", "1500", "1600", "1700", "1800", "1900", "2000"
			});

			AddValue(Name.vox_sw, false);
			AddValue(Name.vox_level, "30");
			AddValue(Name.account_sw, false);
		}

		/// <summary>
		/// 値の追加
		/// </summary>
		/// <param name="name">データ・コンフィグファイル名</param>
		/// <param name="defVal">デフォルト値</param>
		private void AddValue(Name name, object defVal, object[] array = null)
		{
			// The item loads its current value when it is built, so the dictionary is filled from
			// stored settings at construction time.
			values.Add(name, new CSettingsItem(name.ToString(), defVal, array));
		}

		/// <summary>
		/// 値の取得
		/// </summary>
		/// <param name="name">データ・コンフィグファイル名</param>
		/// <param name="isRawdata">TRUE=raw型で返す、FALSE（デフォルト）=選択肢があればCmd2String()関数で文言に変換する</param>
		/// <returns>設定値</returns>
		public object Get(Name name, bool isRawdata = false)
		{
			object val = null;
			// val is first set to the raw stored value; it is replaced below only for items that
			// have a choice list.
			var item = values[name];
			val = item.Get();
			if(!isRawdata && (item.Array!=null))
			{	// コマンドを文字列に変換
				val = Cmd2String(name, (string)item.Get());
			}

			return val;
		}

		/// <summary>
		/// 値の設定
		/// </summary>
		/// <returns><c>false</c>, 変更があった場合に <c>true</c>.</returns>
		/// <param name="name">Name.</param>
		/// <param name="val">Value.</param>
		public bool Set(Name name, object val, bool isRawdata = false)
		{
			bool changed = false;
			var item = values[name];
			// Choice items accept display text unless isRawdata is set; text that matches no
			// choice is stored as given.
			if(!isRawdata && (item.Array!=null))
			{	// 文字列をコマンドに変換
				val = String2Cmd(name, (string)val);
			}
			// Values are compared as text, so storing the same value again does not write to
			// KSettings and returns false.
			if(values[name].Get()?.ToString() != val?.ToString())
			{
				changed = values[name].Set(val);
			}

			return changed;
		}

		public object[] GetArray(Name name)
		{
			object[] array = null;
			var item = values[name];
			// Each choice is returned in display form; calling this for an item without a choice
			// list throws, since Array is null.
			array = new object[item.Array.Length];
			for(int i=0; i<item.Array.Length; i++)
			{
				array[i] = Cmd2String(name, item.Array[i]);
			}

			return array;
		}

		/// <summary>
		/// コマンドから文字列に変換
		/// </summary>
		/// <returns>文字列</returns>
		/// <param name="strCmd">コマンド</param>
		public static string Cmd2String(Name name, object strCmd)
		{
			var words = IpRadio.Properties.Resources.ResourceManager;
			// 例)name=call_type, strCmd=Group
			// uid = IDS_STRING_CALL_TYPE_GROUP
			string uid = $"IDS_STRING_{name.ToString()}_{strCmd.ToString()}".ToUpper();
			// ResourceManager.GetString returns null for a missing key, and the fallback below
			// handles both that case and any exception.
			string word = null;
			try
			{
				word = words.GetString(uid);
			}
			catch(Exception e)
			{
				DBG.MSG("Cmd2String - Exception: {0}\n", e.Message);
			}
			if(word == null)
			{
				DBG.MSG("Cmd2String - {0} not found.\n", strCmd);
				// The fallback casts the token to string, so a non-string token with no resource
				// text throws here.
				word = (string)strCmd;	// String以外はNG
			}
			return word;
		}

		/// <summary>
		/// 文字列からコマンドに変換
		/// </summary>
		/// <returns>コマンド</returns>
		/// <param name="strString">文字列</param>
		public object String2Cmd(Name name, string strString)
		{
			object cmd = strString;
			object[] array = values[name].Array;
			// Linear search: the first choice whose display text matches wins, and with no match
			// the input string is returned unchanged.
			foreach(object data in array)
			{
				if(Cmd2String(name, data) == strString)
				{
					cmd = data;
					break;
				}
			}
			return cmd;
		}

	}

	public class CSettingsItem
	{
		private object Val;		// eNameに対応する値
		public string Name {get;}			// データ・コンフィグファイル名
		public object DefVal  {get;}		// デフォルト値
		public object[] Array {get;}		// ファイルに書き込まれる値の選択肢（Group/Individualなど）

		public CSettingsItem(string name, object defVal, object[] array = null)
		{
			Name = name;
			DefVal = defVal;
			// The stored value is read once here, with defVal passed to KSettings.Get.
			Val = KSettings.Get(name, defVal);
			if(array != null)
			{
				// The choice list is copied, so later changes to the caller's array do not affect
				// this item.
				Array = new object[array.Length];
				array.CopyTo(Array, 0);
			}
		}

		public bool Set(object val)
		{
			// The in-memory value is updated even when the KSettings write returns false.
			Val = val;
			return KSettings.Set(Name, Val);
		}

		public object Get()
		{
			return Val;
		}
	}
}
