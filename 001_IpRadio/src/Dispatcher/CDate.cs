/*
 * Formats a time as time-only when it falls today, otherwise as date plus minutes.
 */
using System;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// 履歴表示用の日時文字列
	/// </summary>
	public class CDate
	{
		public string GetDateString(DateTime dt)
		{
			return dt.ToString(dt.Date == DateTime.Today ? "HH:mm:ss" : "yyyy/MM/dd HH:mm");
		}
	}
}
