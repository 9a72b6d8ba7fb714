/*
 * Checks whether a named project parameter is bound in a way the production schedule can use,
 * lists the names that qualify, and creates and binds a new one when needed. Every lookup walks
 * the document's parameter binding map and matches names case-insensitively, taking the first
 * match. CreateAndBind either reuses the definition already bound under the name or gets one from
 * a shared parameter file in the temp folder. It then binds that definition as an instance
 * parameter on Generic Models and confirms the outcome through Validate. Enumeration errors are
 * swallowed, so callers see empty, false or partial results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Validates and creates project instance parameters for production tagging.
    /// Uses instance binding bound to Generic Models.
    /// Requirements for a parameter to be valid for production scheduling:
    ///   exists, instance-bound, bound to Generic Models, correct type (Text or Number).
    /// </summary>
    public static class SchedulingParameterService
    {
        /// <summary>
        /// Name of the group inside the temp shared parameter file where new definitions are looked
        /// up or created.
        /// </summary>
        public const string SharedParameterGroupName = "Garvetia_Scheduling";

        /// <summary>
        /// Selects the spec a parameter must have: Number maps to SpecTypeId.Number, and Text maps
        /// to SpecTypeId.String.Text.
        /// </summary>
        public enum SchedulingParamKind
        {
            Text = 0,
            Number = 1
        }

        /// <summary>
        /// All flags start false and are set only by Validate, so a result for a missing parameter
        /// reports every flag false. IsValid does not take VariesByGroup into account.
        /// </summary>
        public sealed class ParamValidationResult
        {
            public bool Exists;
            public bool IsInstance;
            public bool VariesByGroup;
            public bool BoundToGenericModels;
            public bool IsCorrectType;

            /// <summary>
            /// True only when parameter is suitable for the production workflow.
            /// </summary>
            public bool IsValid => Exists && IsInstance && BoundToGenericModels && IsCorrectType;
        }

        /// <summary>
        /// Any kind other than Number falls through to the text spec.
        /// </summary>
        private static ForgeTypeId DataTypeFor(SchedulingParamKind kind) =>
            kind == SchedulingParamKind.Number ? SpecTypeId.Number : SpecTypeId.String.Text;

        /// <summary>
        /// A definition whose data type cannot be read, shown as null, never counts as a match.
        /// </summary>
        private static bool IsExpectedDataType(ForgeTypeId dataType, SchedulingParamKind kind)
        {
            if (dataType == null) return false;
            return kind == SchedulingParamKind.Number
                ? dataType == SpecTypeId.Number
                : dataType == SpecTypeId.String.Text;
        }

        /// <summary>
        /// Enumerates project parameter bindings and returns names bound to Generic Models with the right storage type.
        /// </summary>
        public static List<string> GetCandidateParameterNames(Document doc, SchedulingParamKind kind)
        {
            // The case-insensitive sorted set returns names in order without case duplicates. If
            // "Tag" and "TAG" are both bound, only the first one added is kept.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (doc == null)
            {
                return names.ToList();
            }

            // Any exception stops the walk, and the names gathered up to that point are still
            // returned.
            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                // Reset places the iterator before the first entry, so the first MoveNext lands on
                // it.
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition def = iterator.Key;
                    // Definitions with the wrong data type are skipped before their binding is
                    // looked at.
                    if (def == null || !IsExpectedDataType(def.GetDataType(), kind))
                    {
                        continue;
                    }

                    Binding binding = iterator.Current as Binding;
                    // Type bindings are excluded, and so are instance bindings that do not include
                    // Generic Models.
                    if (binding is InstanceBinding instanceBinding && ContainsGenericModels(instanceBinding.Categories))
                    {
                        if (!string.IsNullOrWhiteSpace(def.Name))
                        {
                            names.Add(def.Name);
                        }
                    }
                }
            }
            catch
            {
            }

            return names.ToList();
        }

        /// <summary>
        /// Full validation against the active project document.
        /// </summary>
        public static ParamValidationResult Validate(Document doc, string paramName, SchedulingParamKind kind)
        {
            // Returned unchanged, with all flags false, when the input is invalid or no binding
            // has this name.
            var result = new ParamValidationResult();
            if (doc == null || string.IsNullOrWhiteSpace(paramName))
            {
                return result;
            }

            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition def = iterator.Key;
                    // Only the first binding whose name matches without regard to case is
                    // examined.
                    if (def == null || !string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    result.Exists = true;

                    Binding binding = iterator.Current as Binding;
                    // The type check is separate from the binding checks, so a wrongly typed
                    // parameter can still report IsInstance and BoundToGenericModels as true.
                    result.IsCorrectType = IsExpectedDataType(def.GetDataType(), kind);

                    // A type binding leaves IsInstance and BoundToGenericModels false, and that
                    // makes IsValid false.
                    if (binding is InstanceBinding instanceBinding)
                    {
                        result.IsInstance = true;
                        result.BoundToGenericModels = ContainsGenericModels(instanceBinding.Categories);
                    }

                    // The internal definition carries the VariesAcrossGroups flag.
                    if (def is InternalDefinition internalDef)
                    {
                        // Reading the flag has its own try block, so a failure here leaves the
                        // flags already set untouched.
                        try
                        {
                            result.VariesByGroup = internalDef.VariesAcrossGroups;
                        }
                        catch
                        {
                            result.VariesByGroup = false;
                        }
                    }

                    // The loop stops at the first match, so a later entry with the same name is
                    // never checked.
                    break;
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Returns true when any binding's definition has this name, ignoring case, type and
        /// category. An enumeration error gives false.
        /// </summary>
        public static bool ParameterExists(Document doc, string paramName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }

            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition def = iterator.Key;
                    if (def != null && string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries the base name first and then numbered variants until one is not already bound.
        /// </summary>
        public static string GenerateUniqueName(Document doc, string baseName)
        {
            if (!ParameterExists(doc, baseName))
            {
                return baseName;
            }

            for (int i = 1; i < 1000; i++)
            {
                // The format pads the number to at least two digits. For "Tag", i = 1 gives
                // "Tag_01" and i = 100 gives "Tag_100".
                string candidate = $"{baseName}_{i:00}";
                if (!ParameterExists(doc, candidate))
                {
                    return candidate;
                }
            }

            // After 999 taken variants, a GUID in N format (32 hex digits) is appended and cut to
            // the base length plus five. For "Tag" that is "Tag_" followed by four hex digits.
            return $"{baseName}_{Guid.NewGuid():N}".Substring(0, baseName.Length + 5);
        }

        /// <summary>
        /// Creates or reuses a shared parameter definition in a temp shared param file,
        /// then binds it as INSTANCE to Generic Models.
        /// Must be called inside an active Revit transaction.
        /// </summary>
        public static bool CreateAndBind(Document doc, string paramName, SchedulingParamKind kind)
        {
            if (doc == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }

            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            ForgeTypeId dataType = DataTypeFor(kind);

            Definition? existingDef = null;
            Binding? existingBinding = null;
            // The lookup decides between the two paths: reuse the bound definition and rebind it,
            // or create a shared definition and bind it fresh.
            bool existing = TryGetBindingByName(doc, paramName, out existingDef, out existingBinding);

            Definition? definition;
            if (existing)
            {
                // Reuse the existing definition.
                definition = existingDef;
                // A reused definition with the wrong data type makes the method return false
                // before any binding is changed.
                if (!IsExpectedDataType(definition.GetDataType(), kind))
                {
                    // Cannot change type on an existing definition; caller should choose a new name.
                    return false;
                }
            }
            else
            {
                // Null here means the shared file could not be opened, or it already holds a
                // definition with this name and a different type.
                definition = GetOrCreateSharedDefinition(app, paramName, dataType);
                if (definition == null)
                {
                    return false;
                }
            }

            try
            {
                // Without a Generic Models category in the document nothing is bound.
                Category genericModels = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
                if (genericModels == null)
                {
                    return false;
                }

                CategorySet categories = app.Create.NewCategorySet();
                categories.Insert(genericModels);

                // When replacing an existing binding, merge in any categories already included.
                if (existingBinding is InstanceBinding existingInstance && existingInstance.Categories != null)
                {
                    foreach (Category c in existingInstance.Categories)
                    {
                        if (c != null && !categories.Contains(c))
                        {
                            categories.Insert(c);
                        }
                    }
                }

                // The binding is always an instance binding, even when the existing one was a type
                // binding. In that case the type binding's categories are not carried over.
                var newBinding = app.Create.NewInstanceBinding(categories);

                // A new definition tries Insert first and falls back to ReInsert. An existing one
                // tries ReInsert first and falls back to Insert. False from both means failure.
                if (!existing)
                {
                    if (!doc.ParameterBindings.Insert(definition, newBinding, GroupTypeId.Data))
                    {
                        if (!doc.ParameterBindings.ReInsert(definition, newBinding, GroupTypeId.Data))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if (!doc.ParameterBindings.ReInsert(definition, newBinding, GroupTypeId.Data))
                    {
                        if (!doc.ParameterBindings.Insert(definition, newBinding, GroupTypeId.Data))
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
                // Any API exception while binding, such as calling outside a transaction, is
                // reported as false.
                return false;
            }

            // Final verification with the full validator.
            ParamValidationResult final = Validate(doc, paramName, kind);
            // Success means the full set of checks passes on the document as it is now, not just
            // that Insert or ReInsert returned true.
            return final.IsValid;
        }

        /// <summary>
        /// Both outputs are null whenever it returns false. On success the binding output can still
        /// be null if the map value is not a Binding.
        /// </summary>
        private static bool TryGetBindingByName(Document doc, string paramName, out Definition? definition, out Binding? binding)
        {
            definition = null;
            binding = null;
            if (doc == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }

            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition def = iterator.Key;
                    if (def != null && string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        definition = def;
                        binding = iterator.Current as Binding;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A null set or an error while enumerating counts as not containing Generic Models.
        /// </summary>
        private static bool ContainsGenericModels(CategorySet? categories)
        {
            if (categories == null)
            {
                return false;
            }

            try
            {
                foreach (Category category in categories)
                {
                    // The match uses the built-in category id, not the category name.
                    if (category != null && category.BuiltInCategory == BuiltInCategory.OST_GenericModel)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Only InternalDefinition keys can match, so a key of another definition type with the
        /// same name is passed over. An enumeration error gives null.
        /// </summary>
        private static InternalDefinition? GetInternalDefinitionByName(Document doc, string paramName)
        {
            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    if (iterator.Key is InternalDefinition internalDef &&
                        string.Equals(internalDef.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        return internalDef;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Uses a temp shared parameter file in %TEMP% to get or create the definition,
        /// then restores the previously configured shared parameter file.
        /// </summary>
        private static Definition? GetOrCreateSharedDefinition(
            Autodesk.Revit.ApplicationServices.Application app,
            string paramName,
            ForgeTypeId dataType)
        {
            // Saved before the application setting is changed so that the finally block can put it
            // back.
            string? previousSpf = null;
            try
            {
                previousSpf = app.SharedParametersFilename;
            }
            catch
            {
            }

            try
            {
                // The same fixed file in the temp folder is used on every call, so definitions
                // created earlier are found again. It is created empty if it does not exist yet.
                string tempSpf = Path.Combine(Path.GetTempPath(), "Garvetia_SharedParameters.txt");
                if (!File.Exists(tempSpf))
                {
                    using (File.Create(tempSpf))
                    {
                    }
                }

                // The application's shared parameter file setting is switched for the duration of
                // this lookup.
                app.SharedParametersFilename = tempSpf;
                DefinitionFile? file = app.OpenSharedParameterFile();
                if (file == null)
                {
                    return null;
                }

                // The group is created in the file the first time it is needed.
                DefinitionGroup? group = file.Groups[SharedParameterGroupName] ?? file.Groups.Create(SharedParameterGroupName);
                // A definition found by name is returned only when its data type matches;
                // otherwise no definition is returned.
                Definition? definition = group.Definitions[paramName];
                if (definition != null && definition.GetDataType() != dataType)
                {
                    return null;
                }
                if (definition == null)
                {
                    // New definitions are created with only a name and data type, which are the
                    // inputs this method receives.
                    var options = new ExternalDefinitionCreationOptions(paramName, dataType);
                    definition = group.Definitions.Create(options);
                }

                return definition;
            }
            catch
            {
                // Any failure while opening, looking up or creating gives null, so CreateAndBind
                // returns false.
                return null;
            }
            finally
            {
                // Runs on every return and exception path. A previously empty setting is not
                // restored, so the temp file stays configured in that case.
                try
                {
                    if (!string.IsNullOrEmpty(previousSpf))
                    {
                        app.SharedParametersFilename = previousSpf;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
