/*
 * Groups the settings for fingerprint-based pattern detection: the pattern file names, the hash
 * count and hashing step, and the SoundFingerprinting command, configuration and model service.
 * The values are set only by the constructors, and the single-name constructor forwards to the
 * list constructor. PatternsDetectorSinkSpecification accepts an instance of this type as an
 * alternative to raw file names and millisecond settings.
 */
using System;
using System.Collections.Generic;
using SoundFingerprinting;
using SoundFingerprinting.Command;
using SoundFingerprinting.Configuration;
namespace RtpStack.Audio.MediaSinks
{
    /// <summary>
    /// Binary serialization also walks the referenced command, configuration and model service
    /// objects, so it succeeds only if their runtime types are serializable.
    /// </summary>
    [Serializable]
    public class PatternDetectorParams
    {
        public List<String> PaternFileNames { get; private set; }
        public Int32 SignalFingerprintHashesCount { get; private set; }
        public Int32 FingerprintHashingStepLen { get; private set; }
        public IFingerprintConfiguration FingerprintConf { get; private set; }
        public FingerprintCommand FingerprintCommand { get; private set; }
        public IModelService ModelService { get; private set; }
        /// <summary>
        /// Returns the first name in the list, or null when the list is null or empty.
        /// </summary>
        public String PaternFileName
        {
            get
            {
                if (PaternFileNames != null && PaternFileNames.Count > 0)
                {
                    return PaternFileNames[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Wraps the single name in a one-element list; a null name gives a list holding null, so
        /// PaternFileName then returns null.
        /// </summary>
        public PatternDetectorParams(
            String patern_file_name,
            Int32 signal_fingerprint_hashes_count,
            Int32 fingerprint_hashing_step_len,
            FingerprintCommand fingerprint_command,
            IFingerprintConfiguration fingerprint_conf,
            IModelService model_service)
            : this (new List<String> {patern_file_name},
            signal_fingerprint_hashes_count,
            fingerprint_hashing_step_len,
            fingerprint_command,
            fingerprint_conf,
            model_service)
        {
        }

        public PatternDetectorParams(
            List<String> patern_file_names,
            Int32 signal_fingerprint_hashes_count,
            Int32 fingerprint_hashing_step_len,
            FingerprintCommand fingerprint_command,
            IFingerprintConfiguration fingerprint_conf,
            IModelService model_service)
        {
            // Stores the caller's list by reference, so later changes to that list are visible
            // through this object.
            PaternFileNames = patern_file_names;
            SignalFingerprintHashesCount = signal_fingerprint_hashes_count;
            FingerprintHashingStepLen = fingerprint_hashing_step_len;
            FingerprintConf = fingerprint_conf;
            FingerprintCommand = fingerprint_command;
            ModelService = model_service;
        }
    }
}
