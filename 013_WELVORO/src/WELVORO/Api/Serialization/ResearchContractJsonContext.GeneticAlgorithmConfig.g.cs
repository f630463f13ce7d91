#pragma warning disable

namespace WELVORO.Api.Serialization
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::WELVORO.Optimization.Portfolio;
    using global::WELVORO.Api.Models;
    using global::Microsoft.AspNetCore.Mvc;

    public partial class ResearchContractJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        private void WriteGeneticAlgorithmConfig(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Api.Models.GeneticAlgorithmConfig value)
        {
            global::System.Collections.Generic.List<global::WELVORO.Api.Models.OptimizationSuccessCriterion>? successCriteria = default;
            if (value is not null)
            {
                writer.WriteStartObject();
                writer.WriteNumber(EncodedPropertyName215, value.PopulationSize);
                writer.WriteNumber(EncodedPropertyName216, value.MaxGenerations);
                writer.WriteNumber(EncodedPropertyName217, value.CrossoverRate);
                writer.WriteNumber(EncodedPropertyName218, value.MutationRate);
                writer.WriteNumber(EncodedPropertyName219, value.EliteCount);
                writer.WritePropertyName(EncodedPropertyName220);
                System.Text.Json.JsonSerializer.Serialize(writer, value.SelectionMethod, SelectionMethod);
                writer.WriteNumber(EncodedPropertyName221, value.TournamentSize);
                writer.WriteNumber(EncodedPropertyName222, value.ConvergenceThreshold);
                writer.WriteNumber(EncodedPropertyName223, value.ConvergenceGenerations);
                successCriteria = value.SuccessCriteria;
                if (successCriteria is not null)
                {
                    writer.WritePropertyName(EncodedPropertyName224);
                    this.WriteSuccessCriteria(writer, successCriteria);
                }
                writer.WritePropertyName(EncodedPropertyName225);
                System.Text.Json.JsonSerializer.Serialize(writer, value.MinTradesPerWeek, NullableDouble);
                writer.WritePropertyName(EncodedPropertyName226);
                System.Text.Json.JsonSerializer.Serialize(writer, value.RandomMode, GeneticRandomMode);
                writer.WritePropertyName(EncodedPropertyName227);
                System.Text.Json.JsonSerializer.Serialize(writer, value.RandomSeed, NullableInt32);
                writer.WriteBoolean(EncodedPropertyName228, value.EnableDiversityControls);
                writer.WriteNumber(EncodedPropertyName229, value.MinimumDiversityRatio);
                writer.WriteNumber(EncodedPropertyName230, value.DiversityMutationBoost);
                writer.WriteNumber(EncodedPropertyName231, value.ImmigrantFraction);
                writer.WriteBoolean(EncodedPropertyName232, value.EnableConstraintRepair);
                writer.WriteBoolean(EncodedPropertyName233, value.UseCalibratedFailurePenalties);
                writer.WriteNumber(EncodedPropertyName234, value.FailurePenaltyBase);
                writer.WriteNumber(EncodedPropertyName235, value.ConstraintPenaltyScale);
                writer.WriteBoolean(EncodedPropertyName236, value.UseFailedCandidatesForSelection);
                writer.WritePropertyName(EncodedPropertyName237);
                System.Text.Json.JsonSerializer.Serialize(writer, value.MinimumCompletedBacktests, NullableInt32);
                writer.WriteNumber(EncodedPropertyName238, value.GenerationExtensionMultiplier);
                writer.WriteNumber(EncodedPropertyName239, value.MaxStagnantExtensionGenerations);
                writer.WriteNumber(EncodedPropertyName240, value.RecencyLambda);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNullValue();
            }
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateParameterInfoValues2() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "PopulationSize",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MaxGenerations",
                ParameterType = typeof(int),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "CrossoverRate",
                ParameterType = typeof(double),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MutationRate",
                ParameterType = typeof(double),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "EliteCount",
                ParameterType = typeof(int),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "SelectionMethod",
                ParameterType = typeof(global::WELVORO.Api.Models.SelectionMethod),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "TournamentSize",
                ParameterType = typeof(int),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ConvergenceThreshold",
                ParameterType = typeof(double),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ConvergenceGenerations",
                ParameterType = typeof(int),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "SuccessCriteria",
                ParameterType = typeof(global::System.Collections.Generic.List<global::WELVORO.Api.Models.OptimizationSuccessCriterion>),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MinTradesPerWeek",
                ParameterType = typeof(double?),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "RandomMode",
                ParameterType = typeof(global::WELVORO.Api.Models.GeneticRandomMode),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "RandomSeed",
                ParameterType = typeof(int?),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "EnableDiversityControls",
                ParameterType = typeof(bool),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MinimumDiversityRatio",
                ParameterType = typeof(double),
                Position = 14,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "DiversityMutationBoost",
                ParameterType = typeof(double),
                Position = 15,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ImmigrantFraction",
                ParameterType = typeof(double),
                Position = 16,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "EnableConstraintRepair",
                ParameterType = typeof(bool),
                Position = 17,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "UseCalibratedFailurePenalties",
                ParameterType = typeof(bool),
                Position = 18,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "FailurePenaltyBase",
                ParameterType = typeof(double),
                Position = 19,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ConstraintPenaltyScale",
                ParameterType = typeof(double),
                Position = 20,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "UseFailedCandidatesForSelection",
                ParameterType = typeof(bool),
                Position = 21,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MinimumCompletedBacktests",
                ParameterType = typeof(int?),
                Position = 22,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "GenerationExtensionMultiplier",
                ParameterType = typeof(int),
                Position = 23,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MaxStagnantExtensionGenerations",
                ParameterType = typeof(int),
                Position = 24,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "RecencyLambda",
                ParameterType = typeof(double),
                Position = 25,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
    }
}
