/*
 * Asks a text generation endpoint for RFQ remarks and a suggested delivery time in days, and turns
 * its reply into an AIRFQResponse. GenerateRFQ builds a non-streaming request around the caller's
 * prompt and posts it to the configured base URL. It reads the "response" text from the returned
 * JSON and splits it on pipes into remarks, days and confidence. Failures do not propagate:
 * request, status, JSON and parse errors each come back as a Low confidence response with 7 days
 * and a message in Remarks.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TalriVan.Services
{
    public class OpenAIService
    {
        private readonly IConfiguration _config;
        private readonly HttpClient _http;
        

        public OpenAIService(
            IConfiguration config,
            HttpClient http)
        {
            _config = config;
            _http = http;
            // The timeout is set on the injected client itself, so requests through it give up
            // after 20 seconds.
            _http.Timeout = TimeSpan.FromSeconds(20);
        }

        public class AIRFQResponse
	{
    		public string Remarks { get; set; } = "";
    		public int SuggestedDays { get; set; }
    		public string Confidence { get; set; } = "High";
	}

        public async Task<AIRFQResponse>
            GenerateRFQ(string userPrompt)
        {
            try
            {
                var baseUrl =
                    _config["AISettings:BaseUrl"];

                var model =
                    _config["AISettings:Model"];

                // A low temperature and a prediction cap of 120 keep the reply short. The prompt
                // fixes the remarks|suggestedDays|confidence shape that the parser below expects.
                var payload = new
{
    model = model,
    prompt = $@"
You are a professional procurement assistant.

Generate:
1. concise RFQ remarks
2. suggested delivery days

STRICT RULES:
- remarks maximum 50 words
- professional tone
- no greetings
- no bullet points
- plain text only

IMPORTANT:
Return ONLY this format:

remarks|suggestedDays|confidence

Example:
Canon printer delivery required urgently|5|High

Do not return JSON.
Do not add explanations.
Do not add markdown.

{userPrompt}",
    stream = false,
    options = new
    {
        temperature = 0.2,
        num_predict = 120
    }
};

                // A null naming policy keeps property names exactly as written, such as
                // num_predict.
                var jsonOptions =
                    new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = null
                    };

                var json = JsonSerializer.Serialize(
    payload,
    jsonOptions);


                var response =
                    await _http.PostAsync(
                        $"{baseUrl}/api/generate",
                        new StringContent(
                            json,
                            Encoding.UTF8,
                            "application/json"));

                response.EnsureSuccessStatusCode();

                var raw =
                    await response.Content.ReadAsStringAsync();

                using var result =
                    JsonDocument.Parse(raw);

                // A reply without a "response" property throws here and lands in the outer catch.
                var message =
                    result.RootElement
                        .GetProperty("response")
                        .GetString()
                        ?.Trim();

                if (string.IsNullOrWhiteSpace(message))
                {
                    Console.WriteLine(message); 
                    return new AIRFQResponse { Remarks = "No AI response",
            		SuggestedDays = 7,
            		Confidence = "Low" };
                }
	// REMOVE markdown fences
                message = message.Replace("```json", "")
                 .Replace("```", "")
                 .Trim();

                	try{
                // Newlines, braces and quotes are stripped, so a JSON-like reply reduces to
                // label:value text.
                message = message
    		    .Replace("\n", "")
    		    .Replace("\r", "")
    		    .Replace("{", "")
    		    .Replace("}", "")
    		    .Replace("\"", "")
    		    .Trim();

		// When labels are present, the remarks label is dropped and the other two labels become
		// pipe separators, matching the plain format.
		if (message.Contains("remarks:"))
		{
    			message = message
        			.Replace("remarks:", "")
        			.Replace("suggestedDays:", "|")
        			.Replace("confidence:", "|");
		}

		Console.WriteLine("AI RAW: " + message);

		// For "Printer delivery needed|5|High" this yields those remarks, 5 days and High. With
		// only one part, the days default to 7 and the confidence to Low.
		var parts = message.Split('|', StringSplitOptions.TrimEntries);

		return new AIRFQResponse
		{
    			Remarks = parts.Length > 0 ? parts[0] : "AI remarks unavailable",
    			SuggestedDays = parts.Length > 1 && int.TryParse(parts[1], out var d) ? d : 7,
    			Confidence = parts.Length > 2 ? parts[2] : "Low"
		};
            }
            catch
            {
                return new AIRFQResponse
                {
                    Remarks = "Unable to parse AI response",
                    SuggestedDays = 7,
                    Confidence = "Low"
                };
            }
        }
            catch (Exception ex)
            {
                // The message depends on whether the exception text contains "Timeout". The days
                // and confidence match the other fallbacks.
                return new()
                {
                    Remarks =
                        ex.Message.Contains("Timeout")
                        ? "AI response taking too long. Please try again."
                        : "AI service temporarily unavailable.",
                    SuggestedDays = 7,
                    Confidence = "Low"
                };
            }

        }
    }
}
