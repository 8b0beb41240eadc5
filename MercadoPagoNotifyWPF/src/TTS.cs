/*
 * Result types for sign-in, session checks and device claims sit beside a text-to-speech service
 * that reads payment announcements aloud. The TTS constructor lists enabled System.Speech (SAPI)
 * voices, then adds voices found only as registry tokens, and picks a starting voice. Say and
 * SayAmount hand text to SpeakAsync without waiting for it. SpeakAsync lets one announcement play
 * at a time through a semaphore. A registry-only voice is synthesized through Windows.Media
 * OneCore into a memory WAV played by SoundPlayer; on failure, or for SAPI voices, the shared SAPI
 * synthesizer speaks under the sync lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.SpeechSynthesis;             // OneCore TTS
using Windows.Storage.Streams;                  // AsStreamForRead

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Outcome of a sign-in attempt; Success tells whether the identity and token fields hold
    /// usable values or Error explains the failure.
    /// </summary>
    public class AuthResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string AccessToken { get; set; }
    }
    /// <summary>
    /// IsQuerySuccess separates "the lookup itself failed" from "the lookup worked but IsMatch is
    /// false"; CloudExpireAt is nullable for when no expiry came back.
    /// </summary>
    public class SessionValidationResult
    {
        public bool IsQuerySuccess { get; set; }
        public bool IsMatch { get; set; }
        public DateTime? CloudExpireAt { get; set; }
    }
    public class DeviceClaimResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public long DeviceSessionId { get; set; }
        public int MaxDevices { get; set; }
        /// <summary>
        /// Shorthand for a failed claim; the numeric fields stay at zero.
        /// </summary>
        public static DeviceClaimResult Fail(string error) => new DeviceClaimResult { Success = false, Error = error };
    }
    public class DeviceHeartbeatResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public static DeviceHeartbeatResult Fail(string error) => new DeviceHeartbeatResult { Success = false, Error = error };
    }

    // =============================================
    // 語音選項（統一抽象，支援 SAPI 與 OneCore）
    // =============================================
    public sealed class VoiceOption
    {
        public string Id { get; set; }            // SAPI: 顯示名稱；其他: 登錄機碼名稱
        public string DisplayName { get; set; }
        public CultureInfo Culture { get; set; }
        public string Engine { get; set; }
        public string Gender { get; set; }
        public bool IsSpeakableBySapi { get; set; }  // 是否可由 SpeechSynthesizer 直接播放
        /// <summary>
        /// Culture must be set before this is called, since its DisplayName is read without a null
        /// check.
        /// </summary>
        public override string ToString() => $"{DisplayName} ({Culture.DisplayName})";
    }

    // =============================================
    // TTS：支援 Windows 內建 SAPI 聲音 + OneCore 聲音
    // =============================================
    public class TTS : IDisposable
    {
        /// <summary>
        /// Stays null when construction fails and becomes null after Dispose; Say and SpeakAsync
        /// return early on null, so no speech happens in either state.
        /// </summary>
        private System.Speech.Synthesis.SpeechSynthesizer synth;
        /// <summary>
        /// Guards synth and voice selection so SetVoice, fallback selection and actual speaking
        /// never touch the SAPI synthesizer at the same time.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Admits one SpeakAsync at a time; a second announcement waits until the first has
        /// finished playing.
        /// </summary>
        private readonly SemaphoreSlim speechGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Holds SAPI voices first, then registry-token voices whose Id is not already present, so
        /// an Id appears at most once (case-insensitive).
        /// </summary>
        public List<VoiceOption> AvailableVoices { get; } = new List<VoiceOption>();
        /// <summary>
        /// Filled from the OneCore voice list; if enumeration throws, the error is logged and the
        /// list stays empty while the constructor continues.
        /// </summary>
        public List<string> OneCoreRuntimeVoiceIds { get; } = new List<string>();
        /// <summary>
        /// The voice chosen by the caller, which may be a voice SAPI cannot play.
        /// </summary>
        public string SelectedVoiceId { get; private set; }
        /// <summary>
        /// The voice that will actually produce sound; it differs from SelectedVoiceId when a
        /// same-language SAPI voice stands in, and is null when none exists.
        /// </summary>
        public string ActualPlaybackVoiceId { get; private set; }
        /// <summary>
        /// Set to the full exception text when OneCore playback fails and cleared after a
        /// successful OneCore playback.
        /// </summary>
        public string LastPlaybackError { get; private set; }
        /// <summary>
        /// Drives SayAmount's choice between Spanish and Chinese wording; it is not used to pick
        /// the voice.
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Voice choice runs in order: preferredVoice by Id or display name, then the
        /// default-language SAPI voice, then any SAPI voice, then the first voice of any engine. An
        /// exception anywhere leaves synth null, disabling speech.
        /// </summary>
        public TTS(string preferredVoice = null)
        {
            Language = "繁體中文";
            try
            {
                synth = new System.Speech.Synthesis.SpeechSynthesizer();
                synth.SetOutputToDefaultAudioDevice();
                synth.Volume = 100;
                synth.Rate = 1;

                try { OneCoreRuntimeVoiceIds.AddRange(Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices.Select(v => v.Id)); }
                catch (Exception ex0) { Logger.Sys($"EnumOneCore: {ex0.Message}"); }

                // Disabled voices are skipped because SAPI cannot select them.
                foreach (var v in synth.GetInstalledVoices())
                {
                    if (!v.Enabled) continue;
                    var info = v.VoiceInfo;
                    AvailableVoices.Add(new VoiceOption
                    {
                        Id = info.Name,
                        DisplayName = info.Name,
                        Culture = info.Culture,
                        Gender = info.Gender.ToString(),
                        Engine = MercadoPagoNotifyWPF.Strings.EngineSapi,
                        IsSpeakableBySapi = true
                    });
                }

                // Must run after the SAPI loop so its duplicate check sees the SAPI Ids.
                LoadOneCoreVoices();

                foreach (var v in AvailableVoices)
                {
                    Logger.Sys($"TTS Voice: Id='{v.Id}' Display='{v.DisplayName}' Culture={v.Culture.TwoLetterISOLanguageName} Engine={v.Engine} Gender={v.Gender} Speakable={v.IsSpeakableBySapi}");
                }

                var selected = FindVoice(preferredVoice)
                            ?? FindDefaultVoice(Strings.VoiceCodeZhTw)
                            ?? AvailableVoices.FirstOrDefault();
                SelectVoice(selected);
            }
            catch (Exception ex)
            {
                Logger.Sys($"TTS init failed: {ex.Message}");
                // Nulling synth makes every later speak call a no-op instead of a repeated
                // failure.
                synth = null;
            }
        }

        /// <summary>
        /// Reads voice tokens from the local-machine registry; each subkey name becomes the Id and
        /// its name value the display title.
        /// </summary>
        private void LoadOneCoreVoices()
        {
            using (var tokenKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Strings.TokensRoot))
            {
                // A missing tokens key simply adds no voices.
                if (tokenKey == null) return;

                foreach (var id in tokenKey.GetSubKeyNames())
                {
                    using (var subKey = tokenKey.OpenSubKey(id))
                    {
                        var title = subKey == null ? null : subKey.GetValue(Strings.RegNameValueName) as string;
                        // Tokens without a readable title are skipped, as are Ids already listed
                        // by SAPI, which avoids a second entry for one voice.
                        if (string.IsNullOrWhiteSpace(title) || AvailableVoices.Any(v => v.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        var languages = subKey == null ? null : subKey.GetValue(Strings.RegLanguageValueName) as string;
                        AvailableVoices.Add(new VoiceOption
                        {
                            Id = id,
                            DisplayName = title,
                            Culture = ResolveCulture(languages, title),
                            Engine = MercadoPagoNotifyWPF.Strings.EngineOneCore,
                            IsSpeakableBySapi = false
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first entry of a ';' or ',' separated language list. If that cannot be parsed
        /// as a culture, the culture is guessed from the voice title.
        /// </summary>
        private CultureInfo ResolveCulture(string languages, string title)
        {
            string languageToken = languages == null ? Strings.RegNameValueName : languages.Split(new[] { ';', ',' })[0].Trim();
            // A token of exactly four digits is split into two halves joined by CultureSep, e.g.
            // "1234" becomes "12", CultureSep, "34", before culture lookup.
            if (languageToken.Length == 4 && languageToken.All(char.IsDigit))
            {
                languageToken = languageToken.Substring(0, 2) + Strings.CultureSep + languageToken.Substring(2, 2);
            }

            try
            {
                // Underscores become hyphens so tokens such as "es_ES" reach the lookup as
                // "es-ES"; an unknown name throws and lands in the catch below.
                return string.IsNullOrWhiteSpace(languageToken)
                    ? ResolveCultureFromText(title)
                    : CultureInfo.GetCultureInfo(languageToken.Replace('_', '-'));
            }
            catch
            {
                return ResolveCultureFromText(title);
            }
        }

        /// <summary>
        /// English is tested before Spanish, so a title containing both markers resolves to the
        /// English culture; with neither, the invariant culture is used.
        /// </summary>
        private CultureInfo ResolveCultureFromText(string text)
        {
            if (text.IndexOf(Strings.EnglishMarker, StringComparison.OrdinalIgnoreCase) >= 0) return CultureInfo.GetCultureInfo(MercadoPagoNotifyWPF.Strings.CodeEnUs);
            if (text.IndexOf(Strings.SpanishMarker, StringComparison.OrdinalIgnoreCase) >= 0) return CultureInfo.GetCultureInfo(MercadoPagoNotifyWPF.Strings.CodeEsEs);
            return CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// Matches on Id or display name, ignoring case; a blank name returns null so callers fall
        /// through to their next choice.
        /// </summary>
        private VoiceOption FindVoice(string savedVoice)
        {
            if (string.IsNullOrWhiteSpace(savedVoice)) return null;
            return AvailableVoices.FirstOrDefault(v => v.Id.Equals(savedVoice, StringComparison.OrdinalIgnoreCase) || v.DisplayName.Equals(savedVoice, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only SAPI-playable voices qualify; when no voice has the requested two-letter language,
        /// the first playable voice is returned instead.
        /// </summary>
        private VoiceOption FindDefaultVoice(string language)
        {
            var voice = AvailableVoices.FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName.Equals(language, StringComparison.OrdinalIgnoreCase) && v.IsSpeakableBySapi);
            return voice ?? AvailableVoices.FirstOrDefault(v => v.IsSpeakableBySapi);
        }

        /// <summary>
        /// Null input changes nothing; otherwise SelectedVoiceId is updated even when nothing can
        /// be played for that voice.
        /// </summary>
        private void SelectVoice(VoiceOption voice)
        {
            if (voice == null) return;
            SelectedVoiceId = voice.Id;
            // A playable voice is selected on the SAPI synthesizer by its display name, which for
            // SAPI voices equals its Id.
            if (voice.IsSpeakableBySapi && synth != null)
            {
                synth.SelectVoice(voice.DisplayName);
                ActualPlaybackVoiceId = voice.Id;
                Logger.Sys($"TTS SAPI direct: '{voice.Id}'");
                return;
            }

            // Voices SAPI can't play directly still need a compatible SAPI voice for the fallback synthesizer.
            var compatibleSapi = AvailableVoices.FirstOrDefault(v => v.IsSpeakableBySapi && v.Culture.TwoLetterISOLanguageName == voice.Culture.TwoLetterISOLanguageName);
            if (compatibleSapi != null && synth != null)
            {
                synth.SelectVoice(compatibleSapi.DisplayName);
                ActualPlaybackVoiceId = compatibleSapi.Id;
                Logger.Sys($"TTS SAPI fallback: device='{compatibleSapi.Id}', selected='{voice.Id}'");
                return;
            }

            // With no same-language SAPI voice, the synthesizer keeps whatever voice it had
            // before, but ActualPlaybackVoiceId reports null.
            ActualPlaybackVoiceId = null;
            Logger.Sys($"TTS no SAPI fallback available for '{voice.Id}'");
        }

        /// <summary>
        /// Unknown names are logged and ignored, leaving the current voice unchanged; exceptions
        /// from SAPI selection are logged rather than thrown.
        /// </summary>
        public void SetVoice(string id)
        {
            try
            {
                lock (sync)
                {
                    var voice = FindVoice(id);
                    if (voice == null)
                    {
                        Logger.Sys($"TTS voice not found: '{id}'");
                        return;
                    }
                    SelectVoice(voice);
                    Logger.Sys($"TTS voice set: '{SelectedVoiceId}' ({voice.Engine})");
                }
            }
            catch (Exception ex)
            {
                Logger.Sys($"TTS SetVoice error: {ex.Message}");
            }
        }

        // 讀金額
        public void SayAmount(decimal amount)
        {
            SayAmount(amount, MercadoPagoNotifyWPF.Strings.ProviderGeneric);
        }

        /// <summary>
        /// The voice looked up here only feeds the language decision; playback itself uses
        /// SelectedVoiceId inside Say.
        /// </summary>
        public void SayAmount(decimal amount, string provider)
        {
            var voice = FindVoice(SelectedVoiceId) ?? AvailableVoices.FirstOrDefault();
            // Spanish is used when Language starts with the Spanish code ("es", "es-AR", "es-ES"),
            // or when Language is the zh-TW setting but the current voice's culture is Spanish.
            // Any other Language value gives the Chinese wording.
            bool isSpanish = (Language ?? "").StartsWith(MercadoPagoNotifyWPF.Strings.CodeEs, StringComparison.OrdinalIgnoreCase)
                || (string.Equals(Language, MercadoPagoNotifyWPF.Strings.LanguageZhTw, StringComparison.OrdinalIgnoreCase) && voice != null && voice.Culture.TwoLetterISOLanguageName == MercadoPagoNotifyWPF.Strings.CodeEs);
            // A blank provider name is replaced by the generic provider so the sentence never
            // starts with an empty name.
            string safeProvider = string.IsNullOrWhiteSpace(provider) ? MercadoPagoNotifyWPF.Strings.ProviderGeneric : provider;
            // The Chinese path converts the amount to double before spelling it; the Spanish path
            // keeps the decimal.
            Say(isSpanish
                ? safeProvider + MercadoPagoNotifyWPF.Strings.ReceivingPaymentEsPrefix + SpanishNumberConverter.SpanishCurrencyToWords(amount)
                : safeProvider + MercadoPagoNotifyWPF.Strings.ReceivingPaymentZhTwPrefix + ChineseNumberConverter.Convert((double)amount) + MercadoPagoNotifyWPF.Strings.ReceivingPaymentZhTwSuffix);
        }

        /// <summary>
        /// Fire-and-forget: the returned task is discarded, and errors are logged inside SpeakAsync
        /// instead of reaching the caller.
        /// </summary>
        public void Say(string text)
        {
            if (synth == null || string.IsNullOrWhiteSpace(text)) return;
            var voice = FindVoice(SelectedVoiceId);
            _ = SpeakAsync(text, voice, CancellationToken.None);
        }

        /// <summary>
        /// A OneCore voice that plays successfully returns early. On OneCore failure a SAPI
        /// fallback is selected and the text is spoken again through SAPI. A null voice speaks with
        /// whatever SAPI voice is currently selected.
        /// </summary>
        public async Task SpeakAsync(string text, VoiceOption voice, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(text) || synth == null) return;

            // Waiting happens before the try, so a cancelled wait throws to the caller without
            // releasing a slot it never took.
            await speechGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Registry-only voices are spoken through the OneCore synthesizer (SAPI can't play them).
                if (voice != null && voice.Engine == MercadoPagoNotifyWPF.Strings.EngineOneCore)
                {
                    try
                    {
                        await SpeakOneCoreSsmlAsync(text, voice, token).ConfigureAwait(false);
                        LastPlaybackError = null;
                        ActualPlaybackVoiceId = voice.Id;
                        Logger.Sys($"TTS OneCore direct: '{voice.Id}'");
                        return; // done, no fallback needed
                    }
                    catch (Exception oncEx)
                    {
                        // Recording the error before falling back keeps the OneCore failure
                        // visible even if the SAPI attempt succeeds.
                        LastPlaybackError = oncEx.ToString();
                        Logger.Sys($"TTS OneCore failed ('{voice.Id}') → falling back to SAPI: {oncEx.Message}");

                        // Fallback: pick a SAPI voice with the same language
                        var fallback = AvailableVoices.FirstOrDefault(v => v.IsSpeakableBySapi && v.Culture.TwoLetterISOLanguageName == voice.Culture.TwoLetterISOLanguageName)
                                    ?? AvailableVoices.FirstOrDefault(v => v.IsSpeakableBySapi);
                        if (fallback != null)
                        {
                            // SelectVoice changes SelectedVoiceId as well, so later announcements
                            // also use the fallback voice.
                            lock (sync)
                            {
                                SelectVoice(fallback);
                            }
                        }
                    }
                }

                else if (voice != null && voice.IsSpeakableBySapi)
                {
                    // Reselecting here makes sure the synthesizer uses the voice passed in, even
                    // if another caller changed the selection meanwhile.
                    lock (sync)
                    {
                        SelectVoice(voice);
                    }
                }

                // Speak via SpeechSynthesizer with the currently selected SAPI voice
                await Task.Run(() =>
                {
                    // Speak blocks until playback ends, so it runs on a pool thread, and the lock
                    // keeps selection changes out while it speaks.
                    lock (sync)
                    {
                        // Cancellation is only checked before speaking starts; an utterance
                        // already in progress runs to the end.
                        token.ThrowIfCancellationRequested();
                        // Output is re-bound to the default device on each call, so a change of
                        // default device after startup is followed.
                        synth.SetOutputToDefaultAudioDevice();
                        synth.Volume = 100;
                        synth.Speak(text);
                    }
                }, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Sys($"Speak error [{voice?.Engine} '{voice?.Id}']: {ex.Message}");
            }
            finally
            {
                // Released in finally so a failed or cancelled playback never blocks later
                // announcements.
                speechGate.Release();
            }
        }

        /// <summary>
        /// Throws when no OneCore voice matches, which SpeakAsync treats as a reason to fall back
        /// to SAPI.
        /// </summary>
        private async Task SpeakOneCoreSsmlAsync(string text, VoiceOption voice, CancellationToken token)
        {
            Logger.Sys($"OneCore SSML start: '{voice.Id}' textLength={text.Length}");

            using (var ocSynth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer())
            {
                // A registry Id may be the full OneCore Id or only its last segment, so both an
                // exact match and an ending preceded by the separator are accepted.
                var target = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices.FirstOrDefault(v =>
                    v.Id.Equals(voice.Id, StringComparison.OrdinalIgnoreCase) ||
                    v.Id.EndsWith(Strings.OneCoreTokenSeparator + voice.Id, StringComparison.OrdinalIgnoreCase));

                if (target == null) throw new InvalidOperationException(MercadoPagoNotifyWPF.Strings.OneCoreVoiceNotFoundPrefix + voice.Id);

                ocSynth.Voice = target;
                using (var stream = await ocSynth.SynthesizeTextToStreamAsync(text).AsTask(token).ConfigureAwait(false))
                using (var netStream = stream.AsStreamForRead())
                using (var ms = new MemoryStream())
                {
                    // The whole synthesized audio is copied into memory first, giving SoundPlayer
                    // a complete seekable stream; the token can stop the copy midway.
                    await netStream.CopyToAsync(ms, 81920, token).ConfigureAwait(false);
                    ms.Position = 0;

                    using (var player = new SoundPlayer(ms))
                    {
                        player.Load();
                        // PlaySync blocks until the audio finishes, so it runs on a pool thread;
                        // the token only prevents a start that has not yet begun.
                        await Task.Run(() => player.PlaySync(), token).ConfigureAwait(false);
                    }
                }
                Logger.Sys($"OneCore SSML done: '{voice.Id}'");
            }
        }

        /// <summary>
        /// Pending SAPI speech is cancelled before the synthesizer is disposed, and synth is nulled
        /// so later speak calls return early.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (sync)
                {
                    synth?.SpeakAsyncCancelAll();
                    synth?.Dispose();
                    synth = null;
                }
            }
            catch (Exception ex) { Logger.Sys($"TTS dispose failed: {ex.Message}"); }
            speechGate.Dispose();
        }
    }
}
