using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Policy pure de presentation client: direction du recul a la mort d'un acteur.
    /// La direction va de la source vers la victime, retombe sinon sur l'oppose de la
    /// velocite reproduite de la victime, puis sur <see cref="Fallback"/>.
    /// La direction n'est jamais randomisee.
    /// </summary>
    public static class OnlineDeathSlicePolicy
    {
        /// <summary>
        /// Compared against squared length, so this is a length of 0.001 (0.001² = 0.000001);
        /// anything shorter is treated as having no direction.
        /// </summary>
        private const float MinimumSquaredMagnitude = 0.000001f;

        public static readonly Vector2 Fallback = Vector2.right;

        /// <summary>
        /// Vecteur unitaire du recul. Une source coincidente ou absente retombe sur l'oppose de la
        /// velocite derniere reproduite.
        /// </summary>
        public static Vector2 Resolve(
        Vector2 victimPosition,
        bool hasSource,
        Vector2 sourcePosition,
        Vector2 victimVelocity)
        
        {
            if (hasSource)
            {
                Vector2 delta = victimPosition - sourcePosition;
                // A source lying on the victim gives no usable delta, so this falls through to the
                // velocity rule.
                if (delta.sqrMagnitude > MinimumSquaredMagnitude)
                    return delta.normalized;
            }
            if (victimVelocity.sqrMagnitude > MinimumSquaredMagnitude)
                return -victimVelocity.normalized;
            return Fallback;
        }

        /// <summary>
        /// Vrai si la direction est affichable.
        /// </summary>
        public static bool IsResolvedDirection(Vector2 direction)
        {
            // Same threshold as Resolve, so every result of Resolve, Fallback included (length 1),
            // passes.
            return direction.sqrMagnitude > MinimumSquaredMagnitude;
        }
    }
}
