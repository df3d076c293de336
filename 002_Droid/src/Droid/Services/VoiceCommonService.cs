using Dalbeza.Voice.Service;
using Android.Media;

namespace Dalbeza.Droid
{
	public class VoiceCommonService : IVoiceCommonService
	{
		public VoiceCommonService()
		{
		}

		public void PrepareRecording()
		{
		}
	}
}
