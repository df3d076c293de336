/*
 * Declares an activity source that exposes the current activity kind, a confidence number and the
 * last update time, with Init, DeInit and an OnUpdate event.
 */
using System;

namespace IpRadio.Services
{
    public interface IActivityRecognitionService
    {

        event EventHandler OnUpdate;

        void Init();
        void DeInit();

        IActivityType Activity { get; }
        int Confidence { get; }
        DateTime LastUpdate { get; }
    }

    public enum IActivityType
    {
        Unknown,
        Still,
        OnFoot,
        Walking,
        Running,
        OnBicycle,
        InVehicle,
        Tilting,
    }
}
