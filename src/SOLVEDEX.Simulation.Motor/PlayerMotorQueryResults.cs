/*
 * Result records for the motor's environment queries, each pairing a status with its payload.
 * Static factories fill the common cases, and any field a factory does not set stays at its
 * default, zero for numbers and vectors.
 */
namespace SOLVEDEX.Simulation.Motor
{
    using System;
    using UnityEngine;

    [Serializable]
    public struct PlayerMotorSweepResult
    {
        /// <summary>
        /// hit and status are independent: UnsupportedHit gives hit = true with status Unsupported,
        /// so hit alone does not show whether the query was supported.
        /// </summary>
        public PlayerMotorEnvironmentQueryStatus status;
        public bool hit;
        public Vector2 normal;
        public Vector2 centroid;
        public Vector2 point;
        public float distance;
        public int colliderId;
        public PlayerMotorColliderKind colliderKind;

        /// <summary>
        /// Supported with no hit; distance, normal and colliderId stay zero.
        /// </summary>
        public static PlayerMotorSweepResult NoHit()
        {
            return new PlayerMotorSweepResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                hit = false,
                colliderKind = PlayerMotorColliderKind.None
            };
        }

        /// <summary>
        /// colliderKind is StaticObstacle when the caller gives none.
        /// </summary>
        public static PlayerMotorSweepResult Hit(Vector2 normal, Vector2 centroid, Vector2 point, float distance, int colliderId, PlayerMotorColliderKind colliderKind = PlayerMotorColliderKind.StaticObstacle)
        {
            return new PlayerMotorSweepResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                hit = true,
                normal = normal,
                centroid = centroid,
                point = point,
                distance = distance,
                colliderId = colliderId,
                colliderKind = colliderKind
            };
        }

        /// <summary>
        /// Defaults colliderKind to Unknown, unlike NoHit, which sets None.
        /// </summary>
        public static PlayerMotorSweepResult Unsupported(PlayerMotorColliderKind colliderKind = PlayerMotorColliderKind.Unknown)
        {
            return new PlayerMotorSweepResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Unsupported,
                hit = false,
                colliderKind = colliderKind
            };
        }

        /// <summary>
        /// Keeps the full hit data while marking the query Unsupported.
        /// </summary>
        public static PlayerMotorSweepResult UnsupportedHit(Vector2 normal, Vector2 centroid, Vector2 point, float distance, int colliderId, PlayerMotorColliderKind colliderKind)
        {
            return new PlayerMotorSweepResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Unsupported,
                hit = true,
                normal = normal,
                centroid = centroid,
                point = point,
                distance = distance,
                colliderId = colliderId,
                colliderKind = colliderKind
            };
        }
    }

    [Serializable]
    public struct PlayerMotorOverlapResult
    {
        public PlayerMotorOverlapStatus status;
        /// <summary>
        /// Every factory sets this; Clear and Unsupported pass the input position through
        /// unchanged.
        /// </summary>
        public Vector2 resolvedPosition;
        public int processedDepth;
        public int colliderId;
        public PlayerMotorColliderKind colliderKind;

        public static PlayerMotorOverlapResult Clear(Vector2 position)
        {
            return new PlayerMotorOverlapResult
            {
                status = PlayerMotorOverlapStatus.Clear,
                resolvedPosition = position,
                processedDepth = 0,
                colliderKind = PlayerMotorColliderKind.None
            };
        }

        /// <summary>
        /// processedDepth is stored as given; no range is enforced here.
        /// </summary>
        public static PlayerMotorOverlapResult Resolved(Vector2 position, int processedDepth, int colliderId, PlayerMotorColliderKind colliderKind = PlayerMotorColliderKind.StaticObstacle)
        {
            return new PlayerMotorOverlapResult
            {
                status = PlayerMotorOverlapStatus.Resolved,
                resolvedPosition = position,
                processedDepth = processedDepth,
                colliderId = colliderId,
                colliderKind = colliderKind
            };
        }

        /// <summary>
        /// colliderKind stays at the enum's zero value rather than being set to None, and
        /// processedDepth and colliderId stay 0.
        /// </summary>
        public static PlayerMotorOverlapResult Unsupported(Vector2 position)
        {
            return new PlayerMotorOverlapResult
            {
                status = PlayerMotorOverlapStatus.Unsupported,
                resolvedPosition = position
            };
        }
    }

    [Serializable]
    public struct PlayerMotorBooleanQuery
    {
        /// <summary>
        /// value is only set true through Supported; Unsupported and Invalid both give false, so a
        /// false value alone does not show which case occurred.
        /// </summary>
        public PlayerMotorEnvironmentQueryStatus status;
        public bool value;

        public static PlayerMotorBooleanQuery Supported(bool value)
        {
            return new PlayerMotorBooleanQuery
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                value = value
            };
        }

        public static PlayerMotorBooleanQuery Unsupported()
        {
            return new PlayerMotorBooleanQuery
            {
                status = PlayerMotorEnvironmentQueryStatus.Unsupported,
                value = false
            };
        }

        public static PlayerMotorBooleanQuery Invalid()
        {
            return new PlayerMotorBooleanQuery
            {
                status = PlayerMotorEnvironmentQueryStatus.Invalid,
                value = false
            };
        }
    }

    [Serializable]
    public struct PlayerMotorMovingContactResult
    {
        public PlayerMotorEnvironmentQueryStatus status;
        public Vector2 resolvedPosition;
        public Vector2 velocityDelta;
        public int processedDepth;
        public int obstacleId;

        /// <summary>
        /// Supported with no push: velocityDelta is zero, processedDepth and obstacleId are 0.
        /// </summary>
        public static PlayerMotorMovingContactResult Clear(Vector2 position)
        {
            return new PlayerMotorMovingContactResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                resolvedPosition = position
            };
        }
    }

    [Serializable]
    public struct PlayerMotorMovingSupportResult
    {
        public PlayerMotorEnvironmentQueryStatus status;
        public int supportId;
        public Vector2 transportedPosition;
        public float deltaRotationDegrees;

        /// <summary>
        /// Supported with supportId 0 and zero rotation; the position passes through unchanged.
        /// </summary>
        public static PlayerMotorMovingSupportResult None(Vector2 position)
        {
            return new PlayerMotorMovingSupportResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                supportId = 0,
                transportedPosition = position
            };
        }
    }
}
