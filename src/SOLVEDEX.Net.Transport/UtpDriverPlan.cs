/*
 * Runs the creation steps on a target in a fixed order: Configure, CreateDriver, one
 * CreatePipeline per catalog entry from ordinal 0 up, then Commit. Any exception from these steps
 * triggers a single Rollback and is rethrown unchanged.
 */
using System;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// Atomic creation plan.
    /// </summary>
    internal static class UtpDriverPlan
    {
        internal static void Execute(IUtpDriverPlanTarget target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            try
            {
                target.Configure();
                target.CreateDriver();

                for (int i = 0; i < UtpPipelineCatalog.Count; ++i)
                {
                    UtpPipelineDescriptor descriptor =
                        UtpPipelineCatalog.GetByOrdinal(i);

                    target.CreatePipeline(
                        descriptor.Id,
                        descriptor.StageKind);
                }

                target.Commit();
            }
            catch
            {
                // If Rollback itself throws, that exception replaces the original one.
                target.Rollback();
                throw;
            }
        }
    }

    internal interface IUtpDriverPlanTarget
    {
        void Configure();
        void CreateDriver();
        void CreatePipeline(
            UtpPipelineId id,
            UtpPipelineStageKind stageKind);
        void Commit();
        void Rollback();
    }
}
