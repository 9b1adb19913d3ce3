/*
 * Byte-backed enum naming two cushion estimator choices, Historique and Retard.
 */
using UnityEngine;

public enum PlayableOnlineCushionEstimator : byte
{
    Historique = 0,
    Retard = 1
}
