/*
 * Probes which sample rate and bit depth pairs a device accepts and caches the result per device
 * ID. ListCapabilities calls the virtual Init once, then the virtual IsSupported for a stereo
 * format built from each DeviceCapability.GetAll entry, and sets that entry's Supported flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NAudio;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;

namespace SOLRIZO.SoundIO
{
	public class CapabilitiesChecker
	{
		/// <summary>
		/// Holds only lists with at least one supported entry; a failed probe throws before
		/// caching, so the next call probes again.
		/// </summary>
		Dictionary<string,List<DeviceCapability>> Capabilities = new Dictionary<string, List<DeviceCapability>>();
		public object Device;

		public virtual void Init(string deviceID)
		{
			Device = null; //Use this for storing device data
		}
		public virtual bool IsSupported(WaveFormat format)
		{
			return false; 
		}
		
		public List<DeviceCapability> ListCapabilities(string deviceID)
		{
			if (deviceID == null)
			{
				return new List<DeviceCapability>();
			}

			if (Capabilities.ContainsKey(deviceID))
			{
				return Capabilities[deviceID];
			}

			Init(deviceID);
			var list = DeviceCapability.GetAll();

			try
			{
				foreach (var v in list)
				{
					WaveFormat target;
					if (v.bitDepth == BitDepth.B32F)
					{
						target = WaveFormat.CreateIeeeFloatWaveFormat((int)v.sampleRate, 2);
					}
					else
					{
					    target = new WaveFormatExtensibleEx((int)v.sampleRate, (int)v.bitDepth, 2);
                    }

					v.Supported = IsSupported(target);
				}

				// Retries every entry with a plain WaveFormat when no extensible format was
				// accepted; 32-bit float stays IEEE float in both passes.
				if (list.Where((a) => a.Supported).Count() == 0)
				{
					foreach (var v in list)
					{
						WaveFormat target;

						if (v.bitDepth == BitDepth.B32F)
						{
							target = WaveFormat.CreateIeeeFloatWaveFormat((int)v.sampleRate, 2);
						}
						else
						{
							target = new WaveFormat((int)v.sampleRate, (int)v.bitDepth, 2);
						}

						v.Supported = IsSupported(target);
					}
				}

			}
			catch (Exception eee)
			{
				// A failure whose message contains this code is reported as missing exclusive
				// mode; any other exception is rethrown.
				if (eee.Message.Contains("8889000E"))
				{
					throw new Exception("WASAPI Exclusive mode not supported on this device.");
				}
				else
				{
					throw eee;
				}
			}

			if (list.Where((a) => a.Supported).Count() == 0)
			{
				throw new Exception("Looks like the device doesn't support WASAPI Exclusive mode... Can't find any supported sample rate/bit depth for this device.");
            }

			Capabilities.Add(deviceID, list);
			return list;
		}
	}
}
