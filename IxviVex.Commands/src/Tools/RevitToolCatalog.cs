/*
 * Finds the Revit tool methods by reflection once, then picks a subset for each prompt.
 * GetToolsForPrompt lowercases the prompt and the previous message and tests them against keyword
 * groups. Every matching group adds its named tools to a set, so a tool shared by several groups
 * appears once. A theme request returns only the CanvasThemeTool methods. A blank prompt, or a
 * prompt that matches no group, gets a fixed core set. DiscoverTools rejects duplicate tool names,
 * and since the lazy value caches that exception, every later call fails the same way.
 */
using System.Reflection;
using System.Threading.Tasks;

namespace IxviVex.Commands.Tools
{
    internal static class RevitToolCatalog
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs DiscoverTools at most once; its result, or its
        /// exception, is reused by every later access.
        /// </summary>
        private static readonly Lazy<MethodInfo[]> RegisteredTools = new(DiscoverTools);

        public static MethodInfo[] GetTools()
        {
            return RegisteredTools.Value;
        }

        public static MethodInfo[] GetToolsForPrompt(string prompt, string recentContext = null)
        {
            MethodInfo[] all = GetTools();
            if (string.IsNullOrWhiteSpace(prompt)) return GetCoreTools(all);

            string text = prompt.Trim().ToLowerInvariant();
            string recent = string.IsNullOrWhiteSpace(recentContext)
                ? string.Empty
                : recentContext.Trim().ToLowerInvariant();
            string context = string.IsNullOrEmpty(recent) ? text : text + " " + recent;
            HashSet<MethodInfo> selected = new();

            // For example, "switch to dark mode" matches "dark mode" and names no model element,
            // so only the theme tools come back and no other group is checked. "change the light
            // fixture" matches "light" and "change" but also "fixture", so it falls through to the
            // groups below.
            if ((ContainsAny(text, "theme", "dark mode", "light mode", "canvas", "background", "chrome")
                || (ContainsAny(text, "dark", "light")
                    && ContainsAny(text, "revit", "ui", "mode", "switch", "change", "chaneg", "set")))
                && !ContainsAny(text, "wall", "pipe", "duct", "door", "window", "slab", "floor", "family", "tag", "parameter", "ceiling", "lighting", "fixture"))
            {
                foreach (MethodInfo method in all.Where(m => m.DeclaringType == typeof(CanvasThemeTool)))
                    selected.Add(method);

                return selected.ToArray();
            }

            // Checks the prompt alone, so warnings mentioned only in the previous message do not
            // add these tools.
            if (ContainsAny(text, "warning", "warnings", "issue", "issues", "error", "errors", "problem", "problems", "audit", "health"))
            {
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelWarningsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
            }

            // Matching is by substring, so "walls" is already covered by "wall". The group applies
            // when walls or rooms are mentioned anywhere, and the prompt either has a creation
            // word or lacks every removal and tagging word. "delete the walls" fails both tests
            // and adds nothing here. "room" is itself a creation word, so any prompt mentioning a
            // room passes.
            if (ContainsAny(context, "wall", "walls", "room", "rooms", "partition", "partitions", "enclosure", "space", "spaces", "5000x4000", "4000x5000", "5x4", "4x5")
                && (ContainsAny(text, "create", "creat", "creta", "craete", "make", "draw", "add", "build", "generate", "new", "place", "dimension", "size", "4 walls", "room")
                    || !ContainsAny(text, "delete", "remove", "untag", "color", "parameter", "tag")))
            {
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateWallAsync));
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateRoomAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetAvailableTypesAsync));
            }

            if (ContainsAny(context, "pipe", "pipes", "piping", "plumbing", "drain", "sanitary", "hydronic", "water"))
            {
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreatePipeAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.SetElementParametersAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.GetElementParametersAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetAvailableTypesAsync));
            }

            if (ContainsAny(context, "duct", "ducts", "ductwork", "hvac", "ventilation", "diffuser", "airflow", "air"))
            {
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateDuctAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.SetElementParametersAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.GetElementParametersAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetAvailableTypesAsync));
            }

            if (ContainsAny(context, "floor", "floors", "slab", "slabs", "ceiling", "ceilings", "deck"))
            {
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateFloorAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetAvailableTypesAsync));
            }

            if (ContainsAny(context, "level", "levels", "grid", "grids", "gridline", "gridlines", "elevation datum", "storey", "story"))
            {
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateLevelAsync));
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateGridAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
            }

            // Placing and loading families are grouped with type changes and property copying, so
            // any mention of doors, furniture and the like offers all of them.
            if (ContainsAny(context, "door", "doors", "window", "windows", "column", "columns", "beam", "beams", "furniture", "desk", "desks", "chair", "chairs", "family", "families", "rfa", "component", "instance", "fixture", "fixtures"))
            {
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.PlaceFamilyInstanceAsync));
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.LoadFamilyAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetAvailableTypesAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.ChangeElementTypeAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.CopyFamilyPropertiesAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
            }

            // Tag clashes and overlaps are handled by the tag tools, so "clash" and "overlap"
            // select this group as well.
            if (ContainsAny(context, "tag", "tags", "tagging", "tagged", "untag", "untags", "untagged", "annotate", "annotation", "label", "labels", "leader", "leaders", "clash", "clashes", "uncross", "overlap"))
            {
                AddMethod(selected, all, nameof(RevitTagTool), nameof(RevitTagTool.TagElementAsync));
                AddMethod(selected, all, nameof(RevitTagTool), nameof(RevitTagTool.RemoveTagAsync));
                AddMethod(selected, all, nameof(RevitTagTool), nameof(RevitTagTool.ResolveTagClashesAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.QueryElementsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetSelectedElementsAsync));
            }

            if (ContainsAny(context, "dimension", "dimensions", "dimensioning", "dimensioned", "dim", "dims", "measure", "spacing", "distance", "aligned dimension"))
            {
                AddMethod(selected, all, nameof(RevitDimensionTool), nameof(RevitDimensionTool.DimensionElementsAsync));
                AddMethod(selected, all, nameof(RevitDimensionTool), nameof(RevitDimensionTool.RemoveDimensionsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetSelectedElementsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.QueryElementsAsync));
            }

            // Removal words also bring in tag and dimension removal alongside element deletion,
            // because RemoveTagAsync and RemoveDimensionsAsync are separate tools.
            if (ContainsAny(context, "delete", "delte", "remove", "remov", "erase", "clear", "purge", "destroy", "wipe", "get rid of", "discard"))
            {
                AddMethod(selected, all, nameof(RevitDeleteTool), nameof(RevitDeleteTool.DeleteElementsAsync));
                AddMethod(selected, all, nameof(RevitTagTool), nameof(RevitTagTool.RemoveTagAsync));
                AddMethod(selected, all, nameof(RevitDimensionTool), nameof(RevitDimensionTool.RemoveDimensionsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetSelectedElementsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.QueryElementsAsync));
            }

            if (ContainsAny(context, "view", "views", "sheet", "sheets", "3d", "3d view", "plan", "floor plan", "ceiling plan", "elevation", "section", "discipline", "arch", "mech", "elec", "plumb", "struct", "coordination", "open", "navigate", "switch view", "go to", "hide", "show", "isolate", "unhide", "visibility", "viewport", "place view", "add to sheet"))
            {
                AddMethod(selected, all, nameof(RevitNavigationTool), nameof(RevitNavigationTool.GetSheetsAndViewsAsync));
                AddMethod(selected, all, nameof(RevitNavigationTool), nameof(RevitNavigationTool.OpenViewOrSheetAsync));
                AddMethod(selected, all, nameof(RevitNavigationTool), nameof(RevitNavigationTool.SetViewDisciplineAsync));
                AddMethod(selected, all, nameof(RevitNavigationTool), nameof(RevitNavigationTool.SetViewVisibilityAsync));
                AddMethod(selected, all, nameof(RevitNavigationTool), nameof(RevitNavigationTool.PlaceViewOnSheetAsync));
                AddMethod(selected, all, nameof(RevitCreateTool), nameof(RevitCreateTool.CreateSectionViewAsync));
            }

            // This broad group covers parameter edits, renumbering, moving, selection and
            // coloring. Common verbs like "set" or "change" therefore add all ten of these tools.
            if (ContainsAny(context, "parameter", "parameters", "property", "properties", "diameter", "dia", "height", "width", "length", "offset", "elevation", "increase", "increae", "decrease", "reduce", "shrink", "grow", "change", "chaneg", "set", "modify", "renumber", "renumbering", "rename", "renaming", "numbering", "prefix", "suffix", "move", "shift", "rotate", "spin", "transform", "copy", "select", "selct", "highlight", "highligh", "pick", "color", "colr", "heatmap", "color by", "color-code", "legend", "visualize", "tint", "paint", "material", "override", "apply same", "copy properties"))
            {
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.GetElementParametersAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.SetElementParametersAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.RenumberElementsAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.ChangeElementTypeAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.SelectElementsInUiAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.TransformElementsAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.SetElementColorOrMaterialAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.ColorElementsByParameterAsync));
                AddMethod(selected, all, nameof(RevitElementTool), nameof(RevitElementTool.CopyFamilyPropertiesAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetSelectedElementsAsync));
            }

            // Query tools are added for question words such as "what" or "which", so most
            // questions also get read access to the model.
            if (ContainsAny(context, "query", "find", "search", "list", "count", "how many", "what", "which", "inspect", "info", "context", "model", "selected", "selection", "all elements", "active view elements"))
            {
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.QueryElementsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetModelContextAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetSelectedElementsAsync));
                AddMethod(selected, all, nameof(RevitQueryTool), nameof(RevitQueryTool.GetAvailableTypesAsync));
            }

            // Nothing matched, so the core set is returned rather than an empty tool list.
            return selected.Count > 0
                ? selected.ToArray()
                : GetCoreTools(all);
        }

        /// <summary>
        /// Returns at the first keyword found anywhere in the text as a substring; word boundaries
        /// are not checked.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            foreach (string keyword in keywords)
                if (text.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Matches on the declaring type's simple name and the method name. A name not among the
        /// discovered tools is skipped silently, and the set drops repeats.
        /// </summary>
        private static void AddMethod(
            HashSet<MethodInfo> set,
            MethodInfo[] all,
            string declaringType,
            string methodName)
        {
            MethodInfo method = all.FirstOrDefault(m =>
                m.DeclaringType != null
                && m.DeclaringType.Name == declaringType
                && m.Name == methodName);

            if (method != null) set.Add(method);
        }

        /// <summary>
        /// Filters by method name only. Because DiscoverTools allows no duplicate names, each of
        /// the nine names selects at most one tool.
        /// </summary>
        private static MethodInfo[] GetCoreTools(MethodInfo[] all)
        {
            return all.Where(m => m.DeclaringType != null
                && m.Name is nameof(RevitQueryTool.QueryElementsAsync)
                    or nameof(RevitQueryTool.GetModelContextAsync)
                    or nameof(RevitQueryTool.GetSelectedElementsAsync)
                    or nameof(RevitCreateTool.CreateWallAsync)
                    or nameof(RevitTagTool.TagElementAsync)
                    or nameof(RevitDimensionTool.DimensionElementsAsync)
                    or nameof(RevitElementTool.TransformElementsAsync)
                    or nameof(RevitDeleteTool.DeleteElementsAsync)
                    or nameof(RevitElementTool.SetElementParametersAsync))
                .ToArray();
        }

        private static MethodInfo[] DiscoverTools()
        {
            // In C#, a static class is compiled as abstract and sealed. So the tools found here
            // are the public static methods of static classes named "...Tool" in this namespace or
            // below, and only those that return Task<string>.
            // GetTypes throws where a type's base cannot load (the WPF windows where there is no
            // desktop runtime); the tools are taken from the types that did load.
            Type[] types;
            // The exception's Types array holds null for each type that failed to load;
            // OfType<Type> drops those entries.
            try { types = typeof(RevitToolCatalog).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.OfType<Type>().ToArray(); }
            // DeclaredOnly leaves out inherited statics. IsSpecialName excludes property and
            // operator methods, and generic methods are excluded as well.
            MethodInfo[] methods = types
                .Where(type => type.IsClass
                    && type.IsAbstract
                    && type.IsSealed
                    && type.Name.EndsWith("Tool", StringComparison.Ordinal)
                    && type.Namespace?.StartsWith(typeof(RevitToolCatalog).Namespace!, StringComparison.Ordinal) == true)
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Where(method => !method.IsSpecialName
                    && !method.IsGenericMethod
                    && method.ReturnType == typeof(Task<string>))
                .ToArray();

            // Names are compared ignoring case, so CreateWallAsync in two tool classes, or
            // createwallasync beside CreateWallAsync, fails discovery.
            string duplicateName = methods.GroupBy(method => method.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1)?.Key;
            if (duplicateName != null)
            {
                throw new InvalidOperationException(
                    $"Revit AI tool name '{duplicateName}' is duplicated.");
            }

            return methods;
        }
    }
}
