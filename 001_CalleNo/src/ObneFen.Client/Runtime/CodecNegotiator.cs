using System.Reflection;

namespace ObneFen.Client.Runtime {
    internal static class CodecNegotiator {
        private const string H264 = "h264";
        private const string Hevc = "hevc";

        /// <summary>Builds the client VideoCodec preference.</summary>
        public static string GetEncoderOptions() {
            var disabled = string.Equals(
                Environment.GetEnvironmentVariable("OBNEFEN_PREFER_HEVC"),
                "0", StringComparison.OrdinalIgnoreCase);
            return disabled ? "nvenc;codecs=h264;prefer=h264" : "nvenc;codecs=hevc,h264;prefer=hevc";
        }

        /// <summary>
        /// On a VideoCodec re-negotiation the runtime's non-public pipeline
        /// re-creates its decoder via its own ReplaceDecoder. No-op when the
        /// codec is unchanged; throws InvalidOperationException when the
        /// replacement fails.
        /// </summary>
        public static Task SwitchDecoderCodec(ZalmeTro.Guest.Runtime.ClientRemoteRuntime runtime, string serverCodec, int serverWidth, int serverHeight) {
            var target = IsHevc(serverCodec) ? Hevc : H264;
            var runtimeType = runtime.GetType();
            var pipelineField = runtimeType.GetField("_pipeline", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(runtimeType.FullName, "_pipeline");
            var pipeline = pipelineField.GetValue(runtime) ?? throw new InvalidOperationException("Client rendering pipeline is unavailable.");
            var pipelineType = pipeline.GetType();
            var codecField = pipelineType.GetField("_codecName", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(pipelineType.FullName, "_codecName");
            var current = codecField.GetValue(pipeline) as string ?? H264;
            if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) {
                return Task.CompletedTask;
            }
            codecField.SetValue(pipeline, target);
            var selection = Enum.Parse(pipelineType.GetNestedType("DecoderSelection", BindingFlags.NonPublic)
                ?? throw new MissingMemberException(pipelineType.FullName, "DecoderSelection"), "Auto");
            var replaceDecoder = pipelineType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .SingleOrDefault(method => method.Name == "ReplaceDecoder" && method.GetParameters().Length == 4)
                ?? throw new MissingMethodException(pipelineType.FullName, "ReplaceDecoder");
            var replaced = replaceDecoder.Invoke(pipeline, [selection, serverWidth, serverHeight, $"pelletra_codec_negotiation:{current}_to_{target}"]);
            if (replaced is not bool ok || !ok) {
                codecField.SetValue(pipeline, current);
                throw new InvalidOperationException($"Decoder replacement failed ({current} -> {target}).");
            }
            Console.WriteLine($"[CODEC] Decoder switched: {current} -> {target} (server={serverCodec})");
            return Task.CompletedTask;
        }

        private static bool IsHevc(string? codec)
            => codec?.Contains("265", StringComparison.OrdinalIgnoreCase) == true
               || codec?.Contains("hevc", StringComparison.OrdinalIgnoreCase) == true;
    }
}
