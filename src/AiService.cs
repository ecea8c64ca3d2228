/*
 * Turns a prompt, and optionally an image, into script text through one Gemini generateContent
 * call. GenerateCode builds the JSON body with the fixed system instruction and posts it with the
 * key in a header. On success it takes the first candidate's first text part and passes it through
 * StripCodeFence. Any failure becomes a one-line print statement made by PrintLine.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CodedSlide
{
    /// <summary>
    /// Asks Google's Gemini for a Python script. Errors come back as a one-line script,
    /// print('API Error: ...') or print('Error: ...'), never as exceptions.
    /// </summary>
    public class AiService
    {
        // CODEDSLIDE_GEMINI_ENDPOINT points the add-in at another server, such as the stand-in in stubs/GeminiStandIn
        private static string EndpointBase =>
            Environment.GetEnvironmentVariable("CODEDSLIDE_GEMINI_ENDPOINT") ?? "https://generativelanguage.googleapis.com/v1beta";

        /// <summary>
        /// Shared by every call. A request that runs past 120 seconds throws TaskCanceledException,
        /// which the catch in GenerateCode returns as an Error line.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        private const string SystemInstruction = @"You write IronPython 3 scripts that run inside PowerPoint through the CodedSlide add-in.
A script has these globals:
- presentation: the active PowerPoint Presentation; app: the PowerPoint Application.
- add_slide(layout): adds a slide at the end and returns it.
- print(value): writes one value to the console.
- fetch(url): returns the text at a URL; download_image(url): downloads an image and returns its local path.
- PpSlideLayout.ppLayoutTitle, ppLayoutText, ppLayoutBlank, ppLayoutTitleOnly, ppLayoutObject, ppLayoutComparison, ppLayoutContentWithCaption (also as plain globals).
- msoShape* shape constants (also in MsoShapes), msoAnimEffect* animation constants (also in MsoAnimations), formatting constants (ppAlign*, msoAnchor*, msoArrowhead*, msoLine*).
- Colour constants in PowerPoint's BGR order: RED, GREEN, BLUE, YELLOW, ORANGE, PURPLE, WHITE, BLACK, GRAY and more.
Only these imports are allowed: math, re, random, datetime, time, json, itertools, collections, string, copy. Files may only be read.
Answer with the Python code only, no explanations.";

        /// <summary>
        /// A null or empty imagePath sends text only. modelId goes into the URL path as given. A
        /// missing image file reaches the catch and comes back as an Error line.
        /// </summary>
        public async Task<string> GenerateCode(string prompt, string apiKey, string modelId, string imagePath)
        {
            try
            {
                var parts = new JArray(new JObject { ["text"] = prompt });
                if (!string.IsNullOrEmpty(imagePath))
                {
                    parts.Add(new JObject
                    {
                        ["inline_data"] = new JObject
                        {
                            ["mime_type"] = GetMimeType(imagePath),
                            ["data"] = Convert.ToBase64String(File.ReadAllBytes(imagePath))
                        }
                    });
                }

                var body = new JObject
                {
                    ["system_instruction"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = SystemInstruction }) },
                    ["contents"] = new JArray(new JObject { ["role"] = "user", ["parts"] = parts })
                };

                // TrimEnd lets the endpoint base end with or without a slash, and both give the
                // same .../models/{modelId}:generateContent path.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{EndpointBase.TrimEnd('/')}/models/{modelId}:generateContent")
                {
                    Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
                };
                request.Headers.Add("x-goog-api-key", apiKey);

                using (var response = await client.SendAsync(request))
                {
                    string json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is read only for error.message. When the body isn't JSON,
                        // the parse failure is swallowed and the reason phrase is used instead, so
                        // a 503 with an HTML page gives print('API Error: 503 Service
                        // Unavailable').
                        string message = null;
                        try { message = (string)JObject.Parse(json).SelectToken("error.message"); } catch { }
                        return PrintLine($"API Error: {(int)response.StatusCode} {message ?? response.ReasonPhrase}");
                    }

                    // If the reply has no candidates or no text part, SelectToken gives null and
                    // the result is an empty script rather than an error line.
                    string text = (string)JObject.Parse(json).SelectToken("candidates[0].content.parts[0].text");
                    return StripCodeFence(text ?? "");
                }
            }
            catch (Exception ex)
            {
                return PrintLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The extension is compared case-insensitively, so .PNG gives image/png. Every other
        /// extension, including .gif or none, is sent as image/jpeg.
        /// </summary>
        private static string GetMimeType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".bmp": return "image/bmp";
                default: return "image/jpeg";
            }
        }

        /// <summary>
        /// A reply of three backticks plus python, a line break, print(1), a line break and three
        /// backticks loses its first line, then the closing fence, and gives print(1). A lone fence
        /// with no line break gives an empty string.
        /// </summary>
        private static string StripCodeFence(string text)
        {
            text = text.Trim();
            if (text.StartsWith("```"))
            {
                int firstNewline = text.IndexOf('\n');
                text = firstNewline < 0 ? "" : text.Substring(firstNewline + 1).TrimEnd();
                if (text.EndsWith("```"))
                    text = text.Substring(0, text.Length - 3);
            }
            return text.Trim();
        }

        // One Python line: quotes, backslashes and line breaks in the message must not break it
        private static string PrintLine(string message)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes stay single: It's C:\x becomes print('It\'s C:\\x'). Line breaks become
            // spaces.
            string escaped = message.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", " ").Replace("\n", " ");
            return $"print('{escaped}')";
        }
    }
}
