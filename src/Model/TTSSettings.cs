using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using PiperSharp;
using PiperSharp.Models;

namespace Spotlight.Model
{
	/// <summary>
	/// The voice and how it speaks. Voice is either an installed voice as "culture | gender" or
	/// the name of a Piper model.
	/// </summary>
	public class TTSSettings
	{
		public string Voice { get; set; } = "en-US | Female";
		public VoiceModel VoiceModel { get; set; }
		public bool UsePiper { get; set; }
		/// <summary>Percentage; 50 is the voice's normal speed.</summary>
		public int VoiceSpeed { get; set; } = 50;
		/// <summary>Percentage.</summary>
		public int VoiceVolume { get; set; } = 100;
		public bool ShouldRepeat { get; set; }
		public int Repetitions { get; set; } = 5;
		public int TimeoutSeconds { get; set; } = 10;
		public int PauseSeconds { get; set; } = 3;

		/// <summary>The speed as a SpeechSynthesizer rate, -10 to 10.</summary>
		public int GetVoiceSpeedForSpeechSynthesizer()
		{
			return (int)Math.Round(VoiceSpeed / 5.0) - 10;
		}

		/// <summary>The speed as Piper's length scale, 1.5 (slowest) to 0.5 (fastest); 50 gives 1, the model's own pace.</summary>
		public float GetVoiceSpeedForPiperConfiguration()
		{
			return 1.5f - VoiceSpeed / 100f;
		}

		public static List<VoiceInfo> GetInstalledVoices()
		{
			using (var synthesizer = new SpeechSynthesizer())
			{
				return synthesizer.GetInstalledVoices().Select(x => x.VoiceInfo).ToList();
			}
		}

		/// <summary>
		/// When Voice names a Piper model, that model becomes VoiceModel and Piper speaks;
		/// otherwise the installed voices do. The model is loaded from its folder (named by its
		/// key) under bin/piper, Piper's working directory, or downloaded there first. A failure
		/// is left to the caller.
		/// </summary>
		public async Task GetModel()
		{
			var model = (await PiperDownloader.GetHuggingFaceModelList()).Values.FirstOrDefault(x => x.Name == Voice);
			if (model != null)
			{
				var workDir = Path.Combine(SpotlightDefinition.PluginDirectory, "bin", "piper");
				var modelDir = Path.Combine(workDir, model.Key);
				VoiceModel = Directory.Exists(modelDir) ? await VoiceModel.LoadModel(modelDir) : await model.DownloadModel(workDir);
			}
			UsePiper = model != null;
		}
	}
}
