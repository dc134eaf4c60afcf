using System;

namespace Belnolia.Client.Softphone
{
	/// <summary>
	/// State of the phone line as the agent sees it
	/// </summary>
	public enum State
	{
		Disconnected,
		Connected,
		Busy,
		Ringing,
		Hold,
		Referred
	}

	/// <summary>
	/// State of the phone's registration on the SIP server
	/// </summary>
	public enum RegisterState
	{
		Unknown,
		Undefined,
		Registered,
		Trying,
		Unregistered,
		Unregistering
	}

	/// <summary>
	/// Quality of the network during a call
	/// </summary>
	public enum NetworkQualityLevel
	{
		Undefined,
		Bad,
		Unknown,
		Good,
		VeryGood,
		Excellent
	}

	public delegate void NetworkQualityFeedbackChangedDelegate(INetworkQualityFeedback feedback);
	public delegate void RegisterStateChangedDelegate(RegisterState registerState);
	public delegate void CallOfferedDelegate();

	/// <summary>
	/// What the agent client uses of a softphone
	/// </summary>
	public interface IPhoneControl
	{
		RegisterState RegisterState { get; }
		State State { get; }
		string HealthDetails { get; }
		INetworkQualityFeedback NewtworkQualityFeedback { get; }
		Boolean Muted { get; set; }
		double InputEnergyLevel { get; }
		double OutputEnergyLevel { get; }

		event NetworkQualityFeedbackChangedDelegate NetworkQualityFeedbackChanged;
		event RegisterStateChangedDelegate RegisterStateChanged;
		event CallOfferedDelegate CallOffered;

		void Init();
		void ReRegister(bool replace);
		bool Answer();
		bool Hangup();
		void SetAnswerFile(string answerFile);
		void StartRingback();
		void StopRingback();
		void ShowConfigurationDialog();
	}
}
