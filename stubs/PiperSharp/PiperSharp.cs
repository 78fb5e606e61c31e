// Stand-in for PiperSharp, the wrapper around the Piper speech engine. The real library downloads
// the engine and its voice models from the internet and renders speech with them; here no model
// hub is reached, so no model is listed, loaded or downloaded, and the wave provider renders no
// audio.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using PiperSharp.Models;

namespace PiperSharp.Models
{
	public class VoiceModel
	{
		public string Key { get; set; }
		public string Name { get; set; }

		/// <summary>Reads a model back from the folder it was downloaded to; no model is on disk with this stand-in.</summary>
		public static Task<VoiceModel> LoadModel(string directory)
		{
			throw new NotSupportedException("Voice models cannot be loaded with this stand-in");
		}
	}
}

namespace PiperSharp
{
	public static class PiperDownloader
	{
		/// <summary>The file name of the Piper engine on this system.</summary>
		public static string PiperExecutable => Environment.OSVersion.Platform == PlatformID.Win32NT ? "piper.exe" : "piper";

		/// <summary>The voice models the model hub offers, by key.</summary>
		public static Task<Dictionary<string, VoiceModel>> GetHuggingFaceModelList()
		{
			return Task.FromResult(new Dictionary<string, VoiceModel>());
		}

		/// <summary>Downloads a model's files into a folder of its key under saveModelTo; no model hub is reached with this stand-in.</summary>
		public static Task<VoiceModel> DownloadModel(this VoiceModel model, string saveModelTo)
		{
			throw new NotSupportedException("Voice models cannot be downloaded with this stand-in");
		}
	}

	public class PiperConfiguration
	{
		public string ExecutableLocation { get; set; }
		public string WorkingDirectory { get; set; }
		public VoiceModel Model { get; set; }
		public bool UseCuda { get; set; }
		/// <summary>Piper's length scale: a higher value speaks slower; 1 is the model's own pace.</summary>
		public float SpeakingRate { get; set; } = 1;
	}

	/// <summary>Plays what Piper renders for a text, as 16-bit mono samples.</summary>
	public class PiperWaveProvider : IWaveProvider
	{
		public PiperWaveProvider(PiperConfiguration configuration)
		{
			Configuration = configuration;
		}

		public PiperConfiguration Configuration { get; }
		public WaveFormat WaveFormat { get; } = new WaveFormat(22050, 16, 1);

		public void Start()
		{
		}

		public Task InferPlayback(string text, CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}
	}
}
