using System;
using System.Collections.Generic;
using System.IO;
using Belnolia.Client.Softphone;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The softphone wrapper over the SDK stand-in. The SDK's activation is the vendor's licence check and its
	/// service can't be had, so every start ends at a failed activation, as it does with the real SDK unlicensed.
	/// </summary>
	public class SoftphoneTests
	{
		[Fact]
		public void Init_ReportsFailedActivationAndStaysUnregistered()
		{
			ZdkWrapper phone = new ZdkWrapper { ActivationUser = "agent", ActivationPassword = "secret", RegistrationUser = "1001", RegistrationDomain = "127.0.0.1" };
			List<string> changed = new List<string>();
			List<RegisterState> registerStates = new List<RegisterState>();
			phone.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
			phone.RegisterStateChanged += registerStates.Add;

			phone.Init();

			Assert.Equal("Activation failed: Activation service not reachable", phone.HealthDetails);
			Assert.Contains("HealthDetails", changed);
			Assert.Equal(RegisterState.Undefined, phone.RegisterState);
			Assert.Empty(registerStates);
			Assert.Equal(State.Disconnected, phone.State);
		}

		[Fact]
		public void CallControls_WithoutAccount_FailQuietly()
		{
			ZdkWrapper phone = new ZdkWrapper();
			phone.Init();

			Assert.False(phone.Answer());
			Assert.False(phone.Hangup());
			Assert.False(phone.Muted);
			phone.Dispose();
		}

		[Fact]
		public void SetLogFile_OpensTheSdkLog()
		{
			string log = Path.Combine(Path.GetTempPath(), "zdk-" + Guid.NewGuid().ToString("N") + ".log");
			try
			{
				new ZdkWrapper().SetLogFile(log, log + ".old", 4, 1000000);

				Assert.Contains("Log opened", File.ReadAllText(log));
			}
			finally
			{
				File.Delete(log);
			}
		}
	}
}
