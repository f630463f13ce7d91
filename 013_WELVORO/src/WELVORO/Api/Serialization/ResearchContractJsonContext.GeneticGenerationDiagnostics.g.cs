using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable warnings

namespace WELVORO.Api.Serialization
{
    public partial class ResearchContractJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void SerializeGeneticGenerationDiagnostics(Utf8JsonWriter writer, global::WELVORO.Api.Models.GeneticGenerationDiagnostics? value)
        {
            if (value is not null)
            {
                writer.WriteStartObject();
                string? phase = value.Phase;
                if (phase is not null)
                {
                    writer.WriteString(EncodedPropertyName152, phase);
                }

                writer.WriteNumber(EncodedPropertyName241, value.Generation);
                writer.WriteNumber(EncodedPropertyName242, value.ConfiguredMaxGenerations);
                writer.WriteNumber(EncodedPropertyName243, value.MaxGenerationBudget);
                writer.WriteNumber(EncodedPropertyName215, value.PopulationSize);
                writer.WriteNumber(EncodedPropertyName219, value.EliteCount);
                writer.WriteNumber(EncodedPropertyName244, value.UnevaluatedIndividuals);
                writer.WriteNumber(EncodedPropertyName245, value.NewUniqueEvaluations);
                writer.WriteNumber(EncodedPropertyName246, value.NewBacktests);
                writer.WriteNumber(EncodedPropertyName247, value.CacheHitIndividuals);
                writer.WriteNumber(EncodedPropertyName248, value.CompletedBacktestsTotal);
                writer.WriteNumber(EncodedPropertyName249, value.DistinctEvaluatedParameterSets);
                writer.WriteNumber(EncodedPropertyName250, value.DiversityRatio);
                double? parameterDiversityRatio = value.ParameterDiversityRatio;
                if (parameterDiversityRatio is not null)
                {
                    writer.WritePropertyName(EncodedPropertyName251);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, parameterDiversityRatio, NullableDouble);
                }

                double? effectiveDiversityRatio = value.EffectiveDiversityRatio;
                if (effectiveDiversityRatio is not null)
                {
                    writer.WritePropertyName(EncodedPropertyName252);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, effectiveDiversityRatio, NullableDouble);
                }

                writer.WriteBoolean(EncodedPropertyName253, value.ExplorationRestarted);
                writer.WriteBoolean(EncodedPropertyName254, value.ConvergenceDeferred);
                writer.WriteNumber(EncodedPropertyName255, value.BestFitness);
                writer.WriteNumber(EncodedPropertyName256, value.AverageFitness);
                writer.WriteNumber(EncodedPropertyName257, value.EffectiveMutationRate);
                writer.WriteNumber(EncodedPropertyName258, value.EffectiveTournamentSize);
                writer.WriteNumber(EncodedPropertyName259, value.ImmigrantsInjected);
                writer.WriteBoolean(EncodedPropertyName260, value.DiversityControlsApplied);
                List<global::WELVORO.Api.Models.GeneticParameterExplorationDiagnostics>? parameterDiagnostics = value.ParameterDiagnostics;
                if (parameterDiagnostics is not null)
                {
                    writer.WritePropertyName(EncodedPropertyName261);
                    this.WriteGeneticParameterExplorationDiagnosticsList(writer, parameterDiagnostics);
                }

                writer.WriteString(EncodedPropertyName262, value.TimestampUtc);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNullValue();
            }
        }

        private static JsonParameterInfoValues[] CreateConstructorParameters()
        {
            return new JsonParameterInfoValues[]
            {
                new JsonParameterInfoValues { Name = Localization.Messages.bPL(), ParameterType = typeof(string), Position = 0, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bVy(), ParameterType = typeof(int), Position = 1, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bVZ(), ParameterType = typeof(int), Position = 2, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bVz(), ParameterType = typeof(int), Position = 3, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bVl(), ParameterType = typeof(int), Position = 4, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bVn(), ParameterType = typeof(int), Position = 5, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvA(), ParameterType = typeof(int), Position = 6, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bva(), ParameterType = typeof(int), Position = 7, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvB(), ParameterType = typeof(int), Position = 8, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvb(), ParameterType = typeof(int), Position = 9, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvC(), ParameterType = typeof(int), Position = 10, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvc(), ParameterType = typeof(int), Position = 11, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvD(), ParameterType = typeof(double), Position = 12, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvd(), ParameterType = typeof(double?), Position = 13, IsNullable = true, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvE(), ParameterType = typeof(double?), Position = 14, IsNullable = true, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bve(), ParameterType = typeof(bool), Position = 15, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvF(), ParameterType = typeof(bool), Position = 16, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvf(), ParameterType = typeof(double), Position = 17, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvG(), ParameterType = typeof(double), Position = 18, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvg(), ParameterType = typeof(double), Position = 19, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvH(), ParameterType = typeof(int), Position = 20, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvh(), ParameterType = typeof(int), Position = 21, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvI(), ParameterType = typeof(bool), Position = 22, IsNullable = false, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvi(), ParameterType = typeof(List<global::WELVORO.Api.Models.GeneticParameterExplorationDiagnostics>), Position = 23, IsNullable = true, IsMemberInitializer = true },
                new JsonParameterInfoValues { Name = Localization.Messages.bvJ(), ParameterType = typeof(DateTime), Position = 24, IsNullable = false, IsMemberInitializer = true },
            };
        }
    }
}
