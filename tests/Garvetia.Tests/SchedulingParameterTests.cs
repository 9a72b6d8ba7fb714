/*
 * Checks SchedulingParameterService, which finds, checks and creates project parameters. Validate
 * reports separately whether the name exists, has the right data type, is an instance binding and
 * covers Generic Models, and IsValid turns false when the type, the binding kind or the categories
 * are wrong. CreateAndBind and BindByHand both change a document's bindings, so they run inside a
 * transaction. Definitions stay in a shared parameter file across tests and documents, so every
 * name gets a random suffix.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using CalleBex;
using Xunit;
using Kind = CalleBex.SchedulingParameterService.SchedulingParamKind;

namespace Garvetia.Tests
{
    /// <summary>
    /// The scheduling parameters: project parameters the service finds, validates and creates
    /// through a temporary shared parameter file. Names carry a fresh suffix, because the shared
    /// parameter file outlives each test.
    /// </summary>
    [Collection("Garvetia session state")]
    public class SchedulingParameterTests
    {
        /// <summary>
        /// Eight hex digits of a new Guid keep names from clashing with ones an earlier run left in
        /// the shared file.
        /// </summary>
        private static string UniqueName(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Wraps the service call in a committed transaction and returns its result.
        /// </summary>
        private static bool CreateAndBind(Document doc, string name, Kind kind)
        {
            using (var t = new Transaction(doc, "Create scheduling parameter"))
            {
                t.Start();
                bool ok = SchedulingParameterService.CreateAndBind(doc, name, kind);
                t.Commit();
                return ok;
            }
        }

        /// <summary>Binds a definition from a separate shared parameter file the way a user would.</summary>
        private static void BindByHand(Document doc, string name, ForgeTypeId dataType, ElementBinding binding)
        {
            // A separate file in the temp folder, created empty if missing so
            // OpenSharedParameterFile has a file to open.
            string file = Path.Combine(Path.GetTempPath(), "Garvetia_Tests_SharedParameters.txt");
            if (!File.Exists(file)) File.WriteAllText(file, "");
            doc.Application.SharedParametersFilename = file;
            // Reuses the User group if an earlier test made it, otherwise creates it.
            var group = doc.Application.OpenSharedParameterFile().Groups["User"]
                ?? doc.Application.OpenSharedParameterFile().Groups.Create("User");
            var definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(name, dataType));
            // The binding goes in as given, instance or type, with whatever categories the test
            // chose.
            doc.ParameterBindings.Insert(definition, binding, GroupTypeId.Data);
        }

        private static CategorySet Categories(Document doc, BuiltInCategory category)
        {
            var set = doc.Application.Create.NewCategorySet();
            set.Insert(Category.GetCategory(doc, category));
            return set;
        }

        [Fact]
        public void CreateAndBind_MakesAValidInstanceParameterOnGenericModels()
        {
            var doc = new Document();
            string name = UniqueName("RunId");

            Assert.True(CreateAndBind(doc, name, Kind.Text));

            var result = SchedulingParameterService.Validate(doc, name, Kind.Text);
            Assert.True(result.IsValid);
            // The text parameter is offered only as a Text candidate, and ParameterExists finds it
            // by name regardless of case.
            Assert.Contains(name, SchedulingParameterService.GetCandidateParameterNames(doc, Kind.Text));
            Assert.DoesNotContain(name, SchedulingParameterService.GetCandidateParameterNames(doc, Kind.Number));
            Assert.True(SchedulingParameterService.ParameterExists(doc, name.ToUpperInvariant()));
        }

        [Fact]
        public void CreateAndBind_RefusesAnExistingParameterOfTheWrongType()
        {
            var doc = new Document();
            string name = UniqueName("Demand");
            Assert.True(CreateAndBind(doc, name, Kind.Text));

            // The name is already taken by a Text parameter, so asking for a Number one fails.
            Assert.False(CreateAndBind(doc, name, Kind.Number));

            var asNumber = SchedulingParameterService.Validate(doc, name, Kind.Number);
            Assert.True(asNumber.Exists);
            Assert.False(asNumber.IsCorrectType);
            Assert.False(asNumber.IsValid);
            // The refused call leaves the text parameter as it was.
            Assert.True(SchedulingParameterService.Validate(doc, name, Kind.Text).IsValid);
        }

        [Fact]
        public void CreateAndBind_RefusesANameTheSharedFileHoldsWithAnotherType()
        {
            string name = UniqueName("Shared");
            Assert.True(CreateAndBind(new Document(), name, Kind.Text));
            var otherProject = new Document();

            // The first document left the name in the shared file as Text; a Number request in a
            // fresh document fails and binds nothing, while a Text request reuses the definition.
            Assert.False(CreateAndBind(otherProject, name, Kind.Number));
            Assert.False(SchedulingParameterService.ParameterExists(otherProject, name));
            Assert.True(CreateAndBind(otherProject, name, Kind.Text));
        }

        [Fact]
        public void CreateAndBind_AddsGenericModelsToAnExistingBindingAndKeepsItsCategories()
        {
            var doc = new Document();
            string name = UniqueName("Walls");
            BindByHand(doc, name, SpecTypeId.Number, new InstanceBinding(Categories(doc, BuiltInCategory.OST_Walls)));
            // Bound to Walls only, the parameter is not yet on Generic Models.
            Assert.False(SchedulingParameterService.Validate(doc, name, Kind.Number).BoundToGenericModels);

            Assert.True(CreateAndBind(doc, name, Kind.Number));

            var it = doc.ParameterBindings.ForwardIterator();
            InstanceBinding binding = null;
            // Walks every binding and keeps the one whose definition has this name.
            while (it.MoveNext())
                if (it.Key.Name == name) binding = (InstanceBinding)it.Current;
            // The existing Walls category survives and Generic Models is added to the same
            // binding.
            Assert.True(binding.Categories.Contains(Category.GetCategory(doc, BuiltInCategory.OST_Walls)));
            Assert.True(binding.Categories.Contains(Category.GetCategory(doc, BuiltInCategory.OST_GenericModel)));
        }

        [Fact]
        public void Validate_RejectsTypeBindingsAndOtherCategories()
        {
            var doc = new Document();
            string typeBound = UniqueName("TypeBound");
            string wallsOnly = UniqueName("WallsOnly");
            BindByHand(doc, typeBound, SpecTypeId.String.Text, new TypeBinding(Categories(doc, BuiltInCategory.OST_GenericModel)));
            BindByHand(doc, wallsOnly, SpecTypeId.String.Text, new InstanceBinding(Categories(doc, BuiltInCategory.OST_Walls)));

            var type = SchedulingParameterService.Validate(doc, typeBound, Kind.Text);
            var walls = SchedulingParameterService.Validate(doc, wallsOnly, Kind.Text);

            Assert.True(type.Exists && type.IsCorrectType);
            Assert.False(type.IsInstance);
            Assert.False(type.IsValid);
            Assert.True(walls.IsInstance);
            Assert.False(walls.BoundToGenericModels);
            Assert.False(walls.IsValid);
            // Neither parameter passes Validate, so neither is offered as a candidate.
            Assert.Empty(SchedulingParameterService.GetCandidateParameterNames(doc, Kind.Text));
        }

        [Fact]
        public void GenerateUniqueName_NumbersTakenNames()
        {
            var doc = new Document();
            string name = UniqueName("Tag");
            // A free name comes back unchanged.
            Assert.Equal(name, SchedulingParameterService.GenerateUniqueName(doc, name));

            CreateAndBind(doc, name, Kind.Text);
            CreateAndBind(doc, name + "_01", Kind.Text);

            // With the name and its _01 form both taken, the next free suffix is _02.
            Assert.Equal(name + "_02", SchedulingParameterService.GenerateUniqueName(doc, name));
        }
    }
}
