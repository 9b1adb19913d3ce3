using SOLVEDEX.Simulation.Motor;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Where on its flight a thrown disc comes closest to whatever it is aimed at.
    ///
    /// The target does not stand where it was last seen: it is predicted forward at its observed
    /// velocity, capped at <see cref="PerceivedTargetSpeedLimit"/>, and the answer is picked on
    /// the flight the disc-flight model produces rather than on a straight line.
    ///
    /// The search is a uniform scan over a window centred on the straight-line lead, then
    /// golden-section refinement around the best sample.
    ///
    /// Pure: numbers in, numbers out. No Unity object, no component, no physics.
    /// </summary>
    public static class BotThrowAim
    {
        /// <summary>The disc starts this far out along the throw direction from the shooter.</summary>
        public const float SpawnDistance = 0.75f;
        /// <summary>Radius of the thrown disc.</summary>
        public const float DiscRadius = 0.7125f;
        /// <summary>Radius of the target that a disc damages.</summary>
        public const float TargetDamageRadius = 0.9975f;
        /// <summary>Target radius plus disc radius.</summary>
        public const float DefaultHitRadius = 1.71f;
        /// <summary>
        /// Used whenever the query's StepSeconds is zero or negative.
        /// </summary>
        public const float DefaultStepSeconds = 1f / 60f;
        /// <summary>The disc is flown from release, with no delay.</summary>
        public const int LaunchDelaySteps = 0;
        /// <summary>Steps the disc is flown for; about 1.1 seconds at the default step.</summary>
        public const int HorizonSteps = 66;
        /// <summary>The fastest an opponent is assumed to be seen moving.</summary>
        public const float PerceivedTargetSpeedLimit = 17f;
        /// <summary>
        /// Example: a 48-degree window over 13 samples gives a 4-degree spacing, so refinement
        /// starts from an 8-degree bracket.
        /// </summary>
        public const float SearchHalfWidthDegrees = 24f;
        public const int CoarseSamples = 13;
        /// <summary>0.618034^12 shrinks the eight-degree bracket to about 0.025 degrees.</summary>
        public const int RefineIterations = 12;
        /// <summary>
        /// Draws are clipped to this many standard deviations: the Box-Muller transform's tail is
        /// unbounded and an impossible shot is a poor miss, not a more interesting one.
        /// </summary>
        public const float ErrorClampInStandardDeviations = 3f;
        /// <summary>Aiming noise per level at charge zero, in degrees.</summary>
        public const float EasyErrorDegrees = 18f;
        public const float MediumErrorDegrees = 12f;
        public const float HardErrorDegrees = 4.5f;
        public const float ImpossibleErrorDegrees = 3f;
        /// <summary>Aiming noise per level at full charge, in degrees.</summary>
        public const float EasyChargedErrorDegrees = 2.5f;
        public const float MediumChargedErrorDegrees = 2f;
        public const float HardChargedErrorDegrees = 1.5f;
        public const float ImpossibleChargedErrorDegrees = 1f;

        /// <summary>
        /// The reciprocal of the golden ratio: each shrink reuses one interior point, so every
        /// iteration costs one Miss call.
        /// </summary>
        const float GoldenRatio = 0.61803398875f;

        /// <summary>
        /// A level's aiming noise interpolated to the seat's current charge. A charge outside
        /// zero-to-one clamps.
        /// </summary>
        public static float ErrorStandardDeviationDegrees(BotSeatLevel level, float charge)
        {
            float cold;
            float charged;
            switch (level)
            {
                case BotSeatLevel.Easy: cold = EasyErrorDegrees; charged = EasyChargedErrorDegrees; break;
                case BotSeatLevel.Hard: cold = HardErrorDegrees; charged = HardChargedErrorDegrees; break;
                case BotSeatLevel.Impossible: cold = ImpossibleErrorDegrees; charged = ImpossibleChargedErrorDegrees; break;
                default: cold = MediumErrorDegrees; charged = MediumChargedErrorDegrees; break;
            }

            // A NaN charge fails both comparisons and counts as zero. Example: Easy at charge 0.5
            // gives 18 + (2.5 - 18) * 0.5 = 10.25 degrees.
            var amount = charge > 0f ? (charge < 1f ? charge : 1f) : 0f;
            return cold + (charged - cold) * amount;
        }

        /// <summary>
        /// One angular draw in degrees for a level at a charge. Null random yields a zero draw.
        /// </summary>
        public static float DrawAngularErrorDegrees(BotSeatLevel level, float charge, BotPrivateRandom random)
        {
            return random == null ? 0f : AngularErrorDegrees(level, charge, StandardNormal(random));
        }

        /// <summary>Angular error for a standard-normal draw, scaled by the level's deviation.</summary>
        public static float AngularErrorDegrees(BotSeatLevel level, float charge, double standardNormal)
        {
            // Example: a draw of 1.5 for Hard at charge 0 gives 1.5 * 4.5 = 6.75 degrees.
            return (float)(standardNormal * ErrorStandardDeviationDegrees(level, charge));
        }

        /// <summary>
        /// One standard-normal draw from two private draws, clipped. Both draws are always consumed.
        /// </summary>
        public static double StandardNormal(BotPrivateRandom random)
        {
            // The floor keeps Log finite when the draw is zero; log(1e-7) gives about 5.68
            // deviations before the clamp to 3.
            var magnitudeSeed = System.Math.Max(random.Value(), 1.0E-07f);
            var phaseSeed = random.Value();
            var value = System.Math.Sqrt(-2.0 * System.Math.Log(magnitudeSeed))
                      * System.Math.Cos(2.0 * System.Math.PI * phaseSeed);
            const double limit = ErrorClampInStandardDeviations;
            if (value > limit)
            {
                value = limit;
            }

            if (value < -limit)
            {
                value = -limit;
            }

            return value;
        }

        /// <summary><paramref name="direction"/> turned counter-clockwise by <paramref name="degrees"/>.</summary>
        public static Vector2 Rotate(Vector2 direction, float degrees)
        {
            var radians = degrees * System.Math.PI / 180.0;
            var cosine = System.Math.Cos(radians);
            var sine = System.Math.Sin(radians);
            return new Vector2(
                (float)(direction.x * cosine - direction.y * sine),
                (float)(direction.x * sine + direction.y * cosine));
        }

        public static BotThrowAimSolution Solve(in BotThrowAimQuery query)
        {
            // The capped velocity feeds both the lead and every Miss call, so the search scores
            // the same target the lead aims at.
            var perceived = Perceived(query);
            var lead = LeadDirection(perceived);
            var center = Mathf.Atan2(lead.y, lead.x) * Mathf.Rad2Deg;
            var bestDegrees = center;
            var bestSeconds = 0f;
            var best = float.MaxValue;
            var sampleStep = (2f * SearchHalfWidthDegrees) / (CoarseSamples - 1);
            for (var index = 0; index < CoarseSamples; index++)
            {
                var angle = center - SearchHalfWidthDegrees + sampleStep * index;
                float seconds;
                var miss = Miss(perceived, angle, out seconds);
                if (miss < best)
                {
                    best = miss;
                    bestDegrees = angle;
                    bestSeconds = seconds;
                }
            }

            // Golden-section refinement, one fresh evaluation per iteration.
            var lower = bestDegrees - sampleStep;
            var upper = bestDegrees + sampleStep;
            var inner = upper - GoldenRatio * (upper - lower);
            var outer = lower + GoldenRatio * (upper - lower);
            float innerSeconds;
            float outerSeconds;
            var innerMiss = Miss(perceived, inner, out innerSeconds);
            var outerMiss = Miss(perceived, outer, out outerSeconds);
            for (var iteration = 0; iteration < RefineIterations; iteration++)
            {
                // On a tie the lower bound moves up.
                if (innerMiss < outerMiss)
                {
                    upper = outer;
                    outer = inner;
                    outerMiss = innerMiss;
                    outerSeconds = innerSeconds;
                    inner = upper - GoldenRatio * (upper - lower);
                    innerMiss = Miss(perceived, inner, out innerSeconds);
                }
                else
                {
                    lower = inner;
                    inner = outer;
                    innerMiss = outerMiss;
                    innerSeconds = outerSeconds;
                    outer = lower + GoldenRatio * (upper - lower);
                    outerMiss = Miss(perceived, outer, out outerSeconds);
                }
            }

            // A refined point replaces the coarse best only when strictly closer, so refinement
            // never worsens the answer.
            if (innerMiss < best)
            {
                best = innerMiss;
                bestDegrees = inner;
                bestSeconds = innerSeconds;
            }

            if (outerMiss < best)
            {
                best = outerMiss;
                bestDegrees = outer;
                bestSeconds = outerSeconds;
            }

            var radians = bestDegrees * Mathf.Deg2Rad;
            return new BotThrowAimSolution
            {
                Direction = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)),
                MissDistance = best,
                InterceptSeconds = bestSeconds,
                Reachable = best <= HitRadiusOf(in query)
            };
        }

        /// <summary>
        /// Closest distance the disc-flight model brings the disc to the target at a candidate
        /// angle, integrated one fixed step at a time until the distance stops shrinking. Sweeps
        /// between steps, so a disc that crosses the mark is not missed for having jumped past it.
        /// Deterministic: the same numbers in give the same answer out.
        /// </summary>
        public static float Miss(in BotThrowAimQuery query, float angleDegrees, out float seconds)
        {
            var step = query.StepSeconds > 0f ? query.StepSeconds : DefaultStepSeconds;
            var hit = HitRadiusOf(in query);
            var angle = angleDegrees * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // A zero SpinReference yields a zero side, and the flight is then marked as not
            // spinning.
            var side = SpinAngle(direction, query.SpinReference);
            var flight = PlayableOnlineDiscFlightModel.Begin(
                direction,
                Mathf.Clamp01(query.AimPower),
                query.ShooterVelocity,
                1f,
                side,
                false,
                step);
            flight.isSpinning = side != 0f;
            // With LaunchDelaySteps at zero the delay is zero; a nonzero delay shifts shooter and
            // target forward alike.
            var delay = LaunchDelaySteps * step;
            var discPosition = query.ShooterPosition + query.ShooterVelocity * delay;
            var body = discPosition + direction * SpawnDistance;
            var target = query.TargetPosition + query.TargetVelocity * delay;
            var offset = target - body;
            var best = offset.magnitude;
            seconds = delay;
            // Already within the hit radius at release: the answer is immediate, at the delay
            // time.
            if (best <= hit)
            {
                return best;
            }

            // No homing candidates, no obstacles, no retrieval.
            var environment = new PlayableOnlineDiscFlightEnvironment
            {
                homingCandidates = null,
                homingCandidateCount = 0,
                hasObstacleBetween = null,
                retrieveCharge = 0f
            };
            var previous = target - body;
            for (var loop = 1; loop <= HorizonSteps; loop++)
            {
                environment.discPosition = body;
                // The owner position moves only at the shooter's velocity.
                environment.ownerPosition = discPosition;
                PlayableOnlineDiscFlightModel.Step(ref flight, in environment, step);
                // Position advances with the velocity as left by the flight step.
                body += flight.velocity * step;
                discPosition += query.ShooterVelocity * step;
                target += query.TargetVelocity * step;

                var current = target - body;
                var travel = current - previous;
                // Closest point on the segment from previous to current offset, so a pass between
                // two steps still counts. Example: previous (2, 0) and current (-2, 0) give along
                // 0.5 and distance 0, though both ends are 2 away.
                var along = travel.sqrMagnitude > 1E-12f
                    ? Mathf.Clamp01(-Vector2.Dot(previous, travel) / travel.sqrMagnitude)
                    : 1f;
                var nearest = previous + travel * along;
                var distance = nearest.magnitude;
                previous = current;
                // The scan ends at the first step that does not get closer; a flight that later
                // curves back toward the target is not followed.
                if (distance >= best)
                {
                    break;
                }

                best = distance;
                // Time interpolates inside the step. Example: loop 3, along 0.5, step 1/60 gives
                // 2.5 / 60, about 0.042 seconds.
                seconds = delay + (loop - 1 + along) * step;
            }

            return best;
        }

        /// <summary>
        /// The signed angle in degrees between the heading and the reference direction, negated
        /// when the heading points right of the reference and clamped to plus or minus 90. Zero
        /// when either vector is too short to measure from.
        /// </summary>
        public static float SpinAngle(Vector2 direction, Vector2 reference)
        {
            // A squared length under 1E-08 is a length under 0.0001.
            if (reference.sqrMagnitude < 1E-08f || direction.sqrMagnitude < 1E-08f)
            {
                return 0f;
            }

            var unit = direction.normalized;
            var angle = Vector2.Angle(unit, reference);
            // A negative cross product means the heading lies clockwise of the reference.
            if (unit.x * reference.y - unit.y * reference.x < 0f)
            {
                angle = -angle;
            }

            return Mathf.Clamp(angle, -90f, 90f);
        }

        /// <summary>
        /// The direction a straight disc at the throw's speed has to leave along to meet a target
        /// moving at <see cref="BotThrowAimQuery.TargetVelocity"/> from
        /// <see cref="BotThrowAimQuery.TargetPosition"/>.
        ///
        /// The earliest non-negative intercept time is kept whenever one exists; otherwise the
        /// answer falls back to the direction the target is seen in, so the result is always
        /// something to throw along.
        /// </summary>
        public static Vector2 LeadDirection(in BotThrowAimQuery query)
        {
            var perceived = Perceived(query);
            var step = perceived.StepSeconds > 0f ? perceived.StepSeconds : DefaultStepSeconds;
            var delay = LaunchDelaySteps * step;
            var normalized = Mathf.Clamp01(perceived.AimPower);
            // Example: full power flies at 1.5 times the base speed, zero power at the base speed.
            var speed = PlayableOnlineDiscFlightModel.BaseSpeedLimit * (1f + normalized * 0.5f);

            var targetPosition = perceived.TargetPosition + perceived.TargetVelocity * delay;
            var shooter = perceived.ShooterPosition + perceived.ShooterVelocity * delay;
            var toward = targetPosition - shooter;
            // Straight up when shooter and target coincide.
            var observed = toward.sqrMagnitude > 1E-08f ? toward.normalized : Vector2.up;
            var velocity = perceived.TargetVelocity - perceived.ShooterVelocity;
            // The quadratic for |toward + velocity * t| = speed * t, with velocity relative to the
            // shooter.
            var a = velocity.sqrMagnitude - speed * speed;
            var b = 2f * Vector2.Dot(toward, velocity);
            var c = toward.sqrMagnitude;
            float seconds;
            // The target closes at about the disc's speed, so the equation is linear; a near-zero
            // b too leaves no time and the observed direction is used.
            if (Mathf.Abs(a) < 1E-06f)
            {
                seconds = Mathf.Abs(b) > 1E-06f ? -c / b : -1f;
            }
            else
            {
                var discriminant = b * b - 4f * a * c;
                if (discriminant < 0f)
                {
                    return observed;
                }

                var sqrt = Mathf.Sqrt(discriminant);
                var earlier = (-b - sqrt) / (2f * a);
                var later = (-b + sqrt) / (2f * a);
                // The earlier root is preferred; the later one is used only when the earlier is in
                // the past, and if both are, the observed direction is returned below.
                seconds = Mathf.Min(earlier, later);
                if (seconds < 0f)
                {
                    seconds = Mathf.Max(earlier, later);
                }
            }

            if (seconds < 0f)
            {
                return observed;
            }

            var lead = toward + velocity * seconds;
            return lead.sqrMagnitude > 1E-08f ? lead.normalized : observed;
        }

        static float HitRadiusOf(in BotThrowAimQuery query)
        {
            return query.HitRadius > 0f ? query.HitRadius : DefaultHitRadius;
        }

        /// <summary>The query with its target velocity capped at the perceived speed limit.</summary>
        static BotThrowAimQuery Perceived(in BotThrowAimQuery query)
        {
            var perceived = query;
            // Compared squared to avoid a square root. Example: a velocity of (20, 0) becomes (17,
            // 0).
            if (perceived.TargetVelocity.sqrMagnitude > PerceivedTargetSpeedLimit * PerceivedTargetSpeedLimit)
            {
                perceived.TargetVelocity = perceived.TargetVelocity.normalized * PerceivedTargetSpeedLimit;
            }

            return perceived;
        }
    }
}
