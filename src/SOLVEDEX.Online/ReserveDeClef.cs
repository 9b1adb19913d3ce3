/*
 * Holds at most one ready token of type T and at most one generation in flight, guarded by a
 * single lock. Preparer starts a generation through the launcher and attaches Recevoir as its
 * continuation. Recevoir stores the result as the ready token if that generation is still current
 * and unclaimed, or disposes it otherwise. Prendre hands out the ready token, else claims and
 * blocks on the in-flight task, else calls the generator synchronously. Vider disposes the ready
 * token and forgets the in-flight generation.
 */
using System;
using System.Threading.Tasks;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Réserve de jetons éphémères: au plus une unité à disposition et une génération éventuellement
    /// en cours. Elle est indépendante d'Unity, donc testable seule.
    /// Son verrou ne couvre jamais la génération elle-même ni l'attente de son résultat.
    /// </summary>
    public sealed class ReserveDeClef<T> where T : class, IDisposable
    {
        public enum Source { Reserve, Attente, Synchrone }

        private readonly Func<T> generer;
        private readonly Func<Func<T>, Task<T>> lancer;
        private readonly TaskScheduler planificateurDeLaSuite;
        private readonly object verrou = new object();
        /// <summary>
        /// Ownership of the ready token passes to whoever takes it through Prendre; tokens the
        /// reserve drops are disposed by Vider or Recevoir.
        /// </summary>
        private T prete;
        private Generation enCours;

        /// <summary>Génération en fond par Task.Run, suite sur le planificateur par défaut.</summary>
        public ReserveDeClef(Func<T> generer) : this(generer, null, null) { }

        public ReserveDeClef(
            Func<T> generer,
            Func<Func<T>, Task<T>> lancer,
            TaskScheduler planificateurDeLaSuite)
        {
            if (generer == null) throw new ArgumentNullException("generer");
            this.generer = generer;
            this.lancer = lancer ?? LancerEnFond;
            this.planificateurDeLaSuite = planificateurDeLaSuite ?? TaskScheduler.Default;
        }

        private static Task<T> LancerEnFond(Func<T> generation)
        {
            return Task.Run(generation);
        }

        public bool Prete { get { lock (verrou) return prete != null; } }
        public bool EnPreparation { get { lock (verrou) return enCours != null; } }

        /// <summary>Lecture atomique du couple stock/génération.</summary>
        public void LireLEtat(out bool estPrete, out bool estEnPreparation)
        {
            lock (verrou)
            {
                estPrete = prete != null;
                estEnPreparation = enCours != null;
            }
        }

        /// <summary>
        /// Démarrage idempotent d'une génération ; sans effet si une clef est prête ou en cours.
        /// </summary>
        public void Preparer()
        {
            Generation generation;
            lock (verrou)
            {
                if (prete != null || enCours != null) return;
                // The launcher is called inside the lock so two concurrent Preparer calls cannot
                // both start a generation. A null task is rejected before enCours is set, so the
                // reserve stays idle.
                Task<T> generationDeTache = lancer(generer);
                if (generationDeTache == null)
                    throw new InvalidOperationException(
                        "Le lanceur de la réserve n'a rendu aucune tâche.");
                generation = new Generation { Tache = generationDeTache };
                enCours = generation;
            }

            // The continuation is attached after the lock is released. With ExecuteSynchronously,
            // Recevoir may run on this thread if the task is already complete, and it then takes
            // the lock on its own.
            generation.Tache.ContinueWith(
                delegate { Recevoir(generation); },
                System.Threading.CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                planificateurDeLaSuite);
        }

        /// <summary>
        /// Prend la clef prête, sinon attend la génération en cours, sinon génère en synchrone.
        /// </summary>
        public T Prendre(out Source source)
        {
            Generation aAttendre = null;
            lock (verrou)
            {
                if (prete != null)
                {
                    T cle = prete;
                    prete = null;
                    source = Source.Reserve;
                    return cle;
                }
                if (enCours != null)
                {
                    aAttendre = enCours;
                    enCours = null;
                    // Marking the generation claimed makes Recevoir ignore its result, so the key
                    // returned here is neither stored as ready nor disposed.
                    aAttendre.Reclamee = true;
                }
            }

            if (aAttendre != null)
            {
                T cle = null;
                // The block on Result happens outside the lock. A faulted or cancelled task raises
                // AggregateException, which, like a null result, falls through to synchronous
                // generation.
                try { cle = aAttendre.Tache.Result; }
                catch (AggregateException) { cle = null; }
                if (cle != null)
                {
                    source = Source.Attente;
                    return cle;
                }
            }

            source = Source.Synchrone;
            // Exceptions thrown by the generator on this path propagate to the caller.
            return generer();
        }

        /// <summary>Jette la clef prête et oublie la génération en cours.</summary>
        public void Vider()
        {
            T aJeter;
            lock (verrou)
            {
                aJeter = prete;
                prete = null;
                // The orphaned generation is dropped without being marked claimed, so its Recevoir
                // no longer finds it current and disposes its result.
                enCours = null;
            }
            if (aJeter != null) aJeter.Dispose();
        }

        private void Recevoir(Generation generation)
        {
            Task<T> tache = generation.Tache;
            // Only a task that ran to completion supplies a result. Reading Exception on a faulted
            // task marks its exception as observed.
            T resultat = tache.Status == TaskStatus.RanToCompletion ? tache.Result : null;
            if (tache.IsFaulted)
            {
                var ignoree = tache.Exception;
            }

            lock (verrou)
            {
                // A claimed generation's result belongs to the Prendre call that waited on it, so
                // it is neither stored nor disposed here.
                if (generation.Reclamee) return;
                if (ReferenceEquals(enCours, generation))
                {
                    enCours = null;
                    // A result that is not stored stays in resultat and is disposed after the lock
                    // is released. This happens when the generation was superseded or cleared, or
                    // when a token was already ready.
                    if (resultat != null && prete == null)
                    {
                        prete = resultat;
                        resultat = null;
                    }
                }
            }
            if (resultat != null) resultat.Dispose();
        }

        private sealed class Generation
        {
            public Task<T> Tache;
            public bool Reclamee;
        }
    }
}
