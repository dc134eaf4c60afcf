using System;

namespace Belnolia.Client.Softphone
{
	/// <summary>
	/// Network quality of a call: the last quality level and the statistics gathered since the last report
	/// </summary>
	public interface INetworkQualityFeedback
	{
		NetworkQualityLevel QualityLevel { get; }
		/// <summary>
		/// True for a report made during the call, false for the final report of a quality level or call
		/// </summary>
		bool Intermediate { get; }
		double AvgInputBitRate { get; }
		double AvgOutputBitRate { get; }
		double AvgJitter { get; }
		double AvgLoss { get; }
		int MaxJitter { get; }
		int MaxLoss { get; }
	}

	public class ZdkNetworkQualityFeedback : INetworkQualityFeedback
	{
		private int m_Samples;
		private long m_SumInputBitRate;
		private long m_SumOutputBitRate;
		private long m_SumJitter;
		private long m_SumLoss;

		public ZdkNetworkQualityFeedback()
		{
			QualityLevel = NetworkQualityLevel.Undefined;
		}

		public NetworkQualityLevel QualityLevel { get; private set; }
		public bool Intermediate { get; set; }
		public double AvgInputBitRate { get { return Average(m_SumInputBitRate); } }
		public double AvgOutputBitRate { get { return Average(m_SumOutputBitRate); } }
		public double AvgJitter { get { return Average(m_SumJitter); } }
		public double AvgLoss { get { return Average(m_SumLoss); } }
		public int MaxJitter { get; private set; }
		public int MaxLoss { get; private set; }

		public void UpdateQualityLevel(NetworkQualityLevel qualityLevel)
		{
			QualityLevel = qualityLevel;
		}

		/// <summary>
		/// Adds one sample of the call's statistics (bit/s, ms, per mille)
		/// </summary>
		public void UpdateDetails(int inputBitRate, int outputBitRate, int jitter, int lossPermil)
		{
			m_Samples++;
			m_SumInputBitRate += inputBitRate;
			m_SumOutputBitRate += outputBitRate;
			m_SumJitter += jitter;
			m_SumLoss += lossPermil;
			MaxJitter = Math.Max(MaxJitter, jitter);
			MaxLoss = Math.Max(MaxLoss, lossPermil);
		}

		/// <summary>
		/// Starts a new period of statistics; the quality level stays until the next one is known
		/// </summary>
		public void Reset()
		{
			m_Samples = 0;
			m_SumInputBitRate = m_SumOutputBitRate = m_SumJitter = m_SumLoss = 0;
			MaxJitter = MaxLoss = 0;
		}

		private double Average(long sum)
		{
			return m_Samples == 0 ? 0 : (double)sum / m_Samples;
		}
	}
}
