namespace Dalbeza.Voice.Service {

    /// <summary>Phone state.</summary>
    public interface IPhoneStateService
    {
        /// <summary>Occurs when on state change.</summary>
        event System.EventHandler<DalbezaPhoneState> OnStateChange;

        /// <summary>Initialize this instance.</summary>
        void Initialize();

        /// <summary>Gets the current state.</summary>
        /// <returns>The current state.</returns>
        DalbezaPhoneState GetCurrentState();
    }

    /// <summary>Interface for common voice service.</summary>
    public interface IVoiceCommonService
    {
        /// <summary>Prepares the recording.</summary>
        void PrepareRecording();
    }

    /// <summary>Interface IPU voice player service.</summary>
    public interface IVoicePlayerService
    {
        /// <summary>Music Mute, BackgroundMusic.</summary>
        void MusicMute(bool mute, bool unmute);

        /// <summary>Enablespeakerphone.</summary>
        /// <param name="isSpPhone">If set to <c>false</c> is sp phone.</param>
        /// <param name="isInCommunication">If set to <c>false</c> is in communication.</param>
        void EnableSpeakerphone(bool isSpPhone, bool isInCommunication);

        /// <summary>Enables the bluetooth headset.</summary>
        /// <param name="enable">If set to <c>true</c> enable.</param>
        void EnableBluetoothHeadset(bool enable);

        /// <summary>Start this instance.</summary>
        bool Start();
        /// <summary>
        /// Counterpart to Start on the player. The bool result is defined by the implementation.
        /// </summary>
        bool Stop();

        /// <summary>Headphones the plugged in.</summary>
        /// <returns><c>true</c>, if plugged in was headphoned, <c>false</c> otherwise.</returns>
        bool HeadphonesPluggedIn();

        /// <summary>Determines if bluetooth headset is connected.</summary>
        /// <returns><c>true</c> if is bluetooth connected; otherwise, <c>false</c>.</returns>
        bool IsBluetoothConnected();

        /// <summary>Determines if is in communication.</summary>
        /// <returns><c>true</c> if is in communication; otherwise, <c>false</c>.</returns>
        bool IsInCommunication();

        /// <summary>
        /// Takes the voice buffer plus a length voiceLen. The meaning of the int result is left to
        /// the implementation.
        /// </summary>
        int Write(byte[] voiceBytes, int voiceLen);
    }

    /// <summary>IPU voice recorder service.</summary>
    public interface IVoiceRecorderService
    {
        /// <summary>Start recording.</summary>
        DalbezaVoiceRecorderState Start();

        /// <summary>Stop this instance.</summary>
        void Stop();

        /// <summary>Occurs when on voice input.</summary>
        event System.EventHandler<byte[]> OnVoiceInput;

        /// <summary>Enablespeakerphone.</summary>
        /// <param name="isSpPhone">If set to <c>false</c> is sp phone.</param>
        /// <param name="isInCommunication">If set to <c>false</c> is in communication.</param>
        void EnableSpeakerphone(bool isSpPhone, bool isInCommunication);

        /// <summary>Enables the bluetooth headset.</summary>
        /// <param name="enable">If set to <c>true</c> enable.</param>
        void EnableBluetoothHeadset(bool enable);
    }
    /// <summary>
    /// Reported through IPhoneStateService. Unknown is 0 and so is the default value.
    /// </summary>
    public enum DalbezaPhoneState
    {
        Unknown,
        Idle,
        OffHook,
        Ringing
    }

    /// <summary>
    /// Result of IVoiceRecorderService.Start. OK is 0 and so is the default value.
    /// </summary>
    public enum DalbezaVoiceRecorderState
    {
        OK,
        CannnotRecord,
        Error
    }
}
