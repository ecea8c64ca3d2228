using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

namespace CodedSlide
{
    /// <summary>
    /// Scans PowerPoint application to discover available shapes, animations, and formatting constants.
    /// </summary>
    public class CapabilityScanner
    {
        /// <summary>
        /// Per-user roaming folder, so the cache is shared by every presentation opened by that
        /// user.
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CodedSlide");
        private static readonly string CacheFile = Path.Combine(CacheFolder, "capabilities.json");
        /// <summary>
        /// Process-wide copy used by the viewer; once it is set, LoadCachedCapabilities never
        /// rereads the file until a scan replaces it.
        /// </summary>
        private static CapabilitiesData _cachedData = null;

        /// <summary>
        /// Scans PowerPoint and caches available shapes and animations.
        /// Call this on add-in startup.
        /// </summary>
        public static void ScanAndCacheCapabilities(Application app)
        {
            try
            {
                // Check if cache is valid
                if (IsCacheValid(app))
                {
                    System.Diagnostics.Debug.WriteLine("CapabilityScanner: Loading from cache...");
                    _cachedData = LoadFromCache();
                    // LoadFromCache can return null for an empty file, and the Count access then
                    // throws into the catch below, which leaves empty data.
                    System.Diagnostics.Debug.WriteLine($"CapabilityScanner: Loaded {_cachedData.Shapes.Count} shapes, {_cachedData.Animations.Count} animations from cache");
                    return;
                }

                // Perform full scan
                System.Diagnostics.Debug.WriteLine("CapabilityScanner: Performing full capability scan...");
                _cachedData = PerformFullScan(app);
                SaveToCache(_cachedData);
                System.Diagnostics.Debug.WriteLine($"CapabilityScanner: Scanned and cached {_cachedData.Shapes.Count} shapes, {_cachedData.Animations.Count} animations");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"CapabilityScanner Error: {ex.Message}");
                // Fall back to empty data rather than crashing
                _cachedData = new CapabilitiesData();
            }
        }

        /// <summary>
        /// Loads cached capabilities data.
        /// </summary>
        public static CapabilitiesData LoadCachedCapabilities()
        {
            if (_cachedData != null)
                return _cachedData;

            if (File.Exists(CacheFile))
            {
                try
                {
                    string json = File.ReadAllText(CacheFile, System.Text.Encoding.UTF8);
                    _cachedData = JsonConvert.DeserializeObject<CapabilitiesData>(json);
                    return _cachedData;
                }
                catch { }
            }
            
            return null;
        }

        /// <summary>
        /// Forces a re-scan of capabilities (e.g., from a ribbon button).
        /// </summary>
        public static void ForceRescan(Application app)
        {
            // Unlike the startup scan, exceptions escape from here so the caller can report them
            // to the user.
            _cachedData = PerformFullScan(app);
            SaveToCache(_cachedData);
        }

        /// <summary>
        /// Checks if cached data is still valid (Office version unchanged).
        /// </summary>
        private static bool IsCacheValid(Application app)
        {
            if (!File.Exists(CacheFile))
                return false;

            try
            {
                string json = File.ReadAllText(CacheFile, System.Text.Encoding.UTF8);
                var cachedData = JsonConvert.DeserializeObject<CapabilitiesData>(json);
                
                // Check Office version
                string currentVersion = app.Version;
                // The cache is rebuilt whenever app.Version differs from the stored version
                // string.
                if (cachedData.OfficeVersion != currentVersion)
                {
                    System.Diagnostics.Debug.WriteLine($"CapabilityScanner: Office version changed from {cachedData.OfficeVersion} to {currentVersion}");
                    return false;
                }

                // Validate that the cache contains formatting constants
                if (cachedData.FormattingConstants == null || cachedData.FormattingConstants.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("CapabilityScanner: Cache missing formatting constants, invalidating");
                    return false;
                }

                return true;
            }
            catch
            {
                // Any read or parse failure counts as invalid, which forces a full scan instead of
                // an error.
                return false;
            }
        }

        /// <summary>
        /// Performs full capability scan using temporary slide.
        /// </summary>
        private static CapabilitiesData PerformFullScan(Application app)
        {
            var data = new CapabilitiesData();
            data.OfficeVersion = app.Version;
            data.ScanDate = DateTime.Now;

            // Get or create a presentation to work with
            Presentation pres = null;
            bool createdTempPres = false;
            
            // With no open presentation a hidden one is created through msoFalse for the window
            // argument, and it is closed in the finally block.
            if (app.Presentations.Count == 0)
            {
                pres = app.Presentations.Add(MsoTriState.msoFalse);
                createdTempPres = true;
            }
            else
            {
                pres = app.ActivePresentation;
            }

            try
            {
                // Add a temporary slide for testing
                Slide tempSlide = pres.Slides.Add(pres.Slides.Count + 1, PpSlideLayout.ppLayoutBlank);

                // Probe shapes - test all enum values
                data.Shapes = ProbeShapes(tempSlide);

                // Probe animations
                data.Animations = ProbeAnimations(tempSlide);

                // Probe formatting constants (alignment, anchors, arrow styles, line styles)
                data.FormattingConstants = ProbeFormattingConstants(tempSlide);

                // Clean up - delete temp slide
                tempSlide.Delete();
            }
            finally
            {
                // Close temp presentation if we created it
                if (createdTempPres)
                {
                    pres.Close();
                }
            }

            return data;
        }

        /// <summary>
        /// Tests all MsoAutoShapeType enum values to find which shapes are available.
        /// </summary>
        private static List<ShapeCapability> ProbeShapes(Slide slide)
        {
            var shapes = new List<ShapeCapability>();
            
            foreach (MsoAutoShapeType shapeType in Enum.GetValues(typeof(MsoAutoShapeType)))
            {
                // Skip invalid negative values
                if ((int)shapeType <= 0)
                    continue;

                try
                {
                    // A type counts as available when AddShape succeeds, so any COM failure
                    // silently drops that entry.
                    Shape testShape = slide.Shapes.AddShape(shapeType, 5f, 5f, 20f, 20f);
                    
                    string enumName = shapeType.ToString();
                    string friendlyName = GetFriendlyShapeName(enumName);
                    
                    shapes.Add(new ShapeCapability(enumName, (int)shapeType, friendlyName));
                    
                    // Clean up test shape
                    testShape.Delete();
                }
                catch
                {
                    // Shape not available on this PowerPoint version
                }
            }
            
            return shapes;
        }

        /// <summary>
        /// Tests all MsoAnimEffect enum values to find which animations are available.
        /// </summary>
        private static List<AnimationCapability> ProbeAnimations(Slide slide)
        {
            var animations = new List<AnimationCapability>();
            
            // Create a test shape to apply animations to
            Shape testShape = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10f, 10f, 120f, 60f);
            // The shape is given text, presumably so that effects which act on text can be added
            // to it.
            testShape.TextFrame.TextRange.Text = "test";
            
            foreach (MsoAnimEffect animEffect in Enum.GetValues(typeof(MsoAnimEffect)))
            {
                // Skip undefined values
                if ((int)animEffect <= 0)
                    continue;

                try
                {
                    var sequence = slide.TimeLine.MainSequence;
                    // Each effect is added and then deleted, so the main sequence holds at most
                    // one probe effect at a time.
                    var effect = sequence.AddEffect(
                        testShape, 
                        animEffect, 
                        MsoAnimateByLevel.msoAnimateLevelNone, 
                        MsoAnimTriggerType.msoAnimTriggerOnPageClick, 
                        -1);
                    
                    string enumName = animEffect.ToString();
                    string friendlyName = GetFriendlyAnimationName(enumName);
                    
                    // Determine animation category based on name patterns
                    string category = GetAnimationCategory(enumName);
                    
                    animations.Add(new AnimationCapability(enumName, (int)animEffect, friendlyName, category));
                    
                    // Clean up test effect
                    effect.Delete();
                }
                catch
                {
                    // Animation not available on this PowerPoint version
                }
            }
            
            // Clean up test shape
            testShape.Delete();
            
            return animations;
        }

        /// <summary>
        /// Converts enum name to friendly name (e.g., "msoShapeRoundedRectangle" -> "RoundedRectangle")
        /// </summary>
        private static string GetFriendlyShapeName(string enumName)
        {
            // Remove common prefix
            if (enumName.StartsWith("msoShape"))
            {
                // 8 is the length of "msoShape", for example "msoShapeOval" gives "Oval".
                return enumName.Substring(8); // Remove "msoShape"
            }
            return enumName;
        }

        /// <summary>
        /// Converts enum name to friendly name (e.g., "msoAnimEffectFlyIn" -> "FlyIn")
        /// </summary>
        private static string GetFriendlyAnimationName(string enumName)
        {
            // Remove common prefix
            if (enumName.StartsWith("msoAnimEffect"))
            {
                // 13 is the length of "msoAnimEffect", for example "msoAnimEffectFlyIn" gives
                // "FlyIn".
                return enumName.Substring(13); // Remove "msoAnimEffect"
            }
            return enumName;
        }

        /// <summary>
        /// Determines the category of an animation based on its name.
        /// </summary>
        private static string GetAnimationCategory(string enumName)
        {
            string lower = enumName.ToLower();
            
            // Exit animations typically have "Out" or "Exit"
            if (lower.Contains("exit") || lower.Contains("out"))
                return "Exit";
            
            // Emphasis animations
            if (lower.Contains("emphasis") || lower.Contains("spin") || lower.Contains("grow") || lower.Contains("pulse"))
                return "Emphasis";
            
            // Motion path animations
            if (lower.Contains("path") || lower.Contains("motion"))
                return "Motion Path";
            
            // Default to Entrance for everything else (FlyIn, FadeIn, etc.)
            return "Entrance";
        }

        /// <summary>
        /// Tests all formatting-related MsoEnums to discover available constants.
        /// Categories: Text Alignment, Vertical Anchors, Arrow Styles, Line Styles.
        /// </summary>
        private static List<FormattingCapability> ProbeFormattingConstants(Slide slide)
        {
            var constants = new List<FormattingCapability>();

            // Create a test rectangle shape for alignment/anchor probing
            Shape testShape = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10f, 10f, 120f, 60f);
            testShape.TextFrame.TextRange.Text = "Test";

            // 1. Probe PpParagraphAlignment values
            foreach (PpParagraphAlignment alignment in Enum.GetValues(typeof(PpParagraphAlignment)))
            {
                try
                {
                    // Negative (mixed) values are not suitable for assignment
                    if ((int)alignment < 0)
                        continue;
                        
                    // Try to assign it to check if it's supported by the hosting PowerPoint version
                    testShape.TextFrame.TextRange.ParagraphFormat.Alignment = alignment;
                    
                    string enumName = alignment.ToString(); // e.g. "ppAlignLeft"
                    // "ppAlignLeft" becomes "Left"; the second Replace strips "pp" from names that
                    // lack the "ppAlign" prefix.
                    string friendly = enumName.Replace("ppAlign", "").Replace("pp", "");
                    
                    constants.Add(new FormattingCapability(enumName, (int)alignment, friendly, "TextAlignment"));
                }
                catch
                {
                    // Not supported
                }
            }

            // 2. Probe MsoVerticalAnchor values
            foreach (MsoVerticalAnchor anchor in Enum.GetValues(typeof(MsoVerticalAnchor)))
            {
                try
                {
                    // Only negative values are skipped here, so a zero value is still probed,
                    // unlike the shapes and animations loops.
                    if ((int)anchor < 0)
                        continue;
                        
                    testShape.TextFrame.VerticalAnchor = anchor;
                    
                    string enumName = anchor.ToString(); // e.g. "msoAnchorTop"
                    string friendly = enumName.Replace("msoAnchor", "");
                    
                    constants.Add(new FormattingCapability(enumName, (int)anchor, friendly, "VerticalAnchor"));
                }
                catch
                {
                    // Not supported
                }
            }

            // 3. Probe MsoArrowheadStyle values
            Shape testLine = slide.Shapes.AddLine(50f, 50f, 150f, 50f);
            foreach (MsoArrowheadStyle arrowStyle in Enum.GetValues(typeof(MsoArrowheadStyle)))
            {
                try
                {
                    if ((int)arrowStyle < 0)
                        continue;
                        
                    // Only the end arrowhead is set; a style is recorded as available if that
                    // assignment succeeds.
                    testLine.Line.EndArrowheadStyle = arrowStyle;
                    
                    string enumName = arrowStyle.ToString(); // e.g. "msoArrowheadTriangle"
                    string friendly = enumName.Replace("msoArrowhead", "");
                    
                    constants.Add(new FormattingCapability(enumName, (int)arrowStyle, friendly, "ArrowStyle"));
                }
                catch
                {
                    // Not supported
                }
            }

            // 4. Probe MsoLineStyle values
            foreach (MsoLineStyle lineStyle in Enum.GetValues(typeof(MsoLineStyle)))
            {
                try
                {
                    if ((int)lineStyle < 0)
                        continue;
                        
                    testLine.Line.Style = lineStyle;
                    
                    string enumName = lineStyle.ToString(); // e.g. "msoLineSingle"
                    string friendly = enumName.Replace("msoLine", "");
                    
                    constants.Add(new FormattingCapability(enumName, (int)lineStyle, friendly, "LineStyle"));
                }
                catch
                {
                    // Not supported
                }
            }

            // Clean up probing shapes
            testShape.Delete();
            // These deletes sit outside any try, so an earlier throw leaves them to the slide
            // deletion in PerformFullScan.
            testLine.Delete();

            return constants;
        }

        /// <summary>
        /// Saves capabilities data to cache file.
        /// </summary>
        private static void SaveToCache(CapabilitiesData data)
        {
            try
            {
                // Ensure folder exists
                if (!Directory.Exists(CacheFolder))
                {
                    Directory.CreateDirectory(CacheFolder);
                }

                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                // A write failure is only logged, so the scan result stays in memory for this
                // session and the next startup scans again.
                File.WriteAllText(CacheFile, json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"CapabilityScanner: Failed to save cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads capabilities data from cache file.
        /// </summary>
        private static CapabilitiesData LoadFromCache()
        {
            string json = File.ReadAllText(CacheFile, System.Text.Encoding.UTF8);
            // Unlike LoadCachedCapabilities, this lets read and parse exceptions reach the
            // caller's catch.
            return JsonConvert.DeserializeObject<CapabilitiesData>(json);
        }
    }
}
