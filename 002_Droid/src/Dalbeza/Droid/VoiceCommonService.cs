/*
 * Registers an Android IVoiceCommonService whose constructor and PrepareRecording do nothing.
 */
using Dalbeza.Voice.Service;
using Android.Media;

[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.VoiceCommonService))]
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
