/*
 * Keeps past prompts and the code produced for them as indented UTF-8 JSON, newest first and
 * capped at MAX_HISTORY_ITEMS. Every change reads the whole list through LoadHistory, edits it in
 * memory and writes it all back through SaveHistory, with no caching between calls. SaveItem,
 * DeleteItem and ClearAll only log failures to the debug output. GetHistoryCount and SearchHistory
 * let LoadHistory's exceptions reach their caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CodedSlide
{
    public static class HistoryManager
    {
        private static readonly string HistoryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CodedSlide");
        
        private static readonly string HistoryFile = Path.Combine(HistoryFolder, "history.json");
        private const int MAX_HISTORY_ITEMS = 500;

        /// <summary>
        /// Inserting at index 0 keeps the newest item first, so trimming from the end drops the
        /// oldest: 500 stored items plus the new one make 501, and RemoveRange(500, 1) removes the
        /// last. If the file cannot be read, LoadHistory throws and the new item is dropped without
        /// writing.
        /// </summary>
        public static void SaveItem(string userPrompt, string generatedCode, string modelUsed, bool wasSuccessful)
        {
            try
            {
                var items = LoadHistory();
                
                var newItem = new PromptHistoryItem(userPrompt, generatedCode, modelUsed, wasSuccessful);
                items.Insert(0, newItem);
                
                if (items.Count > MAX_HISTORY_ITEMS)
                {
                    items.RemoveRange(MAX_HISTORY_ITEMS, items.Count - MAX_HISTORY_ITEMS);
                }
                
                SaveHistory(items);
                System.Diagnostics.Debug.WriteLine($"HistoryManager: Saved history item. Total items: {items.Count}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"HistoryManager: Failed to save item: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing file and a file holding the JSON literal null both give an empty list; a read
        /// or parse error is rethrown after logging.
        /// </summary>
        public static List<PromptHistoryItem> LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryFile))
                    return new List<PromptHistoryItem>();
                
                var json = File.ReadAllText(HistoryFile, System.Text.Encoding.UTF8);
                var items = JsonConvert.DeserializeObject<List<PromptHistoryItem>>(json);
                return items ?? new List<PromptHistoryItem>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"HistoryManager: Failed to load history: {ex.Message}");
                // Callers that save what they loaded must not write over a file they could not read
                throw;
            }
        }

        public static void DeleteItem(string id)
        {
            try
            {
                var items = LoadHistory();
                // Ids are Guid strings, so at most one match is expected; when none matches, the
                // file is not rewritten.
                var item = items.FirstOrDefault(x => x.Id == id);
                if (item != null)
                {
                    items.Remove(item);
                    SaveHistory(items);
                    System.Diagnostics.Debug.WriteLine($"HistoryManager: Deleted item {id}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"HistoryManager: Failed to delete item: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes an empty array without reading first, so it also replaces a file that LoadHistory
        /// cannot parse.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                SaveHistory(new List<PromptHistoryItem>());
                System.Diagnostics.Debug.WriteLine("HistoryManager: Cleared all history");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"HistoryManager: Failed to clear history: {ex.Message}");
            }
        }

        public static int GetHistoryCount()
        {
            return LoadHistory().Count;
        }

        /// <summary>
        /// Matches the term anywhere in UserPrompt, ignoring case. GeneratedCode and ModelUsed are
        /// not searched, a null prompt never matches, and an empty or whitespace term returns
        /// everything.
        /// </summary>
        public static List<PromptHistoryItem> SearchHistory(string searchTerm)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
                return LoadHistory();
            
            var items = LoadHistory();
            return items.Where(x => x.UserPrompt != null && 
                                  x.UserPrompt.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// Creates the folder on first use; IO and serialisation exceptions go to the calling
        /// method.
        /// </summary>
        private static void SaveHistory(List<PromptHistoryItem> items)
        {
            if (!Directory.Exists(HistoryFolder))
                Directory.CreateDirectory(HistoryFolder);
            
            var json = JsonConvert.SerializeObject(items, Formatting.Indented);
            File.WriteAllText(HistoryFile, json, System.Text.Encoding.UTF8);
        }
    }

    public class PromptHistoryItem
    {
        public string Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string UserPrompt { get; set; }
        public string GeneratedCode { get; set; }
        public string ModelUsed { get; set; }
        public bool WasSuccessful { get; set; }

        /// <summary>
        /// Json.NET builds stored items through this constructor and then assigns the saved values,
        /// so a stored Id and Timestamp replace these fresh ones. An entry without an Id keeps the
        /// new Guid.
        /// </summary>
        public PromptHistoryItem()
        {
            Id = Guid.NewGuid().ToString();
            Timestamp = DateTime.Now;
            WasSuccessful = true;
        }

        public PromptHistoryItem(string userPrompt, string generatedCode, string modelUsed, bool wasSuccessful)
        {
            Id = Guid.NewGuid().ToString();
            Timestamp = DateTime.Now;
            UserPrompt = userPrompt;
            GeneratedCode = generatedCode;
            ModelUsed = modelUsed;
            WasSuccessful = wasSuccessful;
        }

        /// <summary>
        /// A 60-character prompt with the default maxLength of 50 gives its first 50 characters
        /// plus ..., 53 in all.
        /// </summary>
        public string GetPreview(int maxLength = 50)
        {
            if (string.IsNullOrEmpty(UserPrompt))
                return "(empty prompt)";
            
            if (UserPrompt.Length <= maxLength)
                return UserPrompt;
            
            return UserPrompt.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Compares calendar dates with the local clock. Today shows only the time, the previous
        /// day adds Yesterday, and older items add the abbreviated month and day, in the current
        /// culture's format.
        /// </summary>
        public string GetFormattedTime()
        {
            if (Timestamp.Date == DateTime.Now.Date)
                return Timestamp.ToString("h:mm tt");
            else if (Timestamp.Date == DateTime.Now.AddDays(-1).Date)
                return "Yesterday " + Timestamp.ToString("h:mm tt");
            else
                return Timestamp.ToString("MMM dd, h:mm tt");
        }
    }
}
