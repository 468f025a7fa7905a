/*
 * Fixed story data for tests and demos: stable ids, two character names, story sentences, a
 * manuscript built from those sentences, and factory methods that each return a fresh list of
 * CanonMemoryItem built through FromAssertion. The same ids and sentences recur across the lists,
 * so a fact built by two methods keeps one id. The predicates used by ThreadItems ("promised",
 * "mystery", "meant to") are among the words CanonThreads.KindOf maps to a promise, a mystery and
 * a goal.
 */
using System;
using System.Collections.Generic;
using Belretor.Contract;

namespace Belretor.Domain
{
    /// <summary>Public story facts from spec 013 §8, for tests and demos.</summary>
    public static class CanonStories
    {
        /// <summary>
        /// Constant ids shared between lists: AliveId appears in KnowledgeItems and ImpactItems,
        /// while BeliefId and RevealId appear in both KnowledgeItems and RevealPair.
        /// </summary>
        public static readonly Guid LeahId  = Guid.Parse("11111111-1111-1111-1111-111111111111");
        public static readonly Guid AronId = Guid.Parse("22222222-2222-2222-2222-222222222222");
        public static readonly Guid AliveId = Guid.Parse("33333333-3333-3333-3333-333333333333");
        public static readonly Guid BeliefId = Guid.Parse("44444444-4444-4444-4444-444444444444");
        public static readonly Guid RevealId = Guid.Parse("55555555-5555-5555-5555-555555555555");
        public static readonly Guid GreyId  = Guid.Parse("66666666-6666-6666-6666-666666666666");
        public static readonly Guid BrownId = Guid.Parse("77777777-7777-7777-7777-777777777777");
        public static readonly Guid PromiseId  = Guid.Parse("88888888-8888-8888-8888-888888888888");
        public static readonly Guid MysteryId = Guid.Parse("99999999-9999-9999-9999-999999999999");
        public static readonly Guid GoalId     = Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa");
        public static readonly Guid LaterAliveId = Guid.Parse("bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb");

        /// <summary>
        /// Subject names passed to FromAssertion by the lists below; Leah is also the object of
        /// Aron's belief and reveal items.
        /// </summary>
        public const string Leah = "Leah";
        public const string Aron = "Aron";

        /// <summary>
        /// These sentences serve both as manuscript text and as item statements.
        /// </summary>
        public const string LeahAlive = "Leah pressed her palm to the cellar door. She was alive, and she meant to stay that way.";
        public const string AronBelievesDead = "Aron still set a place for Leah. They told him she died in the fire.";
        public const string AronLearnsAlive = "\"Aron, I'm here,\" Leah said. He dropped the cup.";
        /// <summary>
        /// GreyEyes and BrownEyes give the same subject and "eyes" predicate two different values,
        /// which ContradictionItems turns into a pair of conflicting assertions.
        /// </summary>
        public const string GreyEyes = "Leah's eyes were grey in the lantern light.";
        public const string BrownEyes = "Aron remembered Leah's brown eyes.";

        // Open threads: a promise, a mystery and a goal.
        public const string Promise = "Mara promised Joss she would return before winter.";
        /// <summary>
        /// Promise, Mystery and Goal are each passed twice to their item in ThreadItems: once as
        /// the statement and again as the final argument.
        /// </summary>
        public const string Mystery = "Who left the lantern in the vestibule remained a mystery.";
        public const string Goal    = "Sam meant to find the key before dawn.";

        /// <summary>
        /// Joins the three knowledge sentences under one chapter heading, with "---" lines between
        /// them, so the text reads as three blocks in story order. The value is built once, when
        /// the type initializes.
        /// </summary>
        public static string KnowledgeManuscript { get; } =
            "# Chapter 1\n\n" + LeahAlive + "\n\n---\n\n" + AronBelievesDead + "\n\n---\n\n" + AronLearnsAlive;

        /// <summary>
        /// Passed as the final argument to the Leah "status" item in both KnowledgeItems and
        /// ImpactItems.
        /// </summary>
        public const string AliveSecret = "Leah is alive";

        /// <summary>
        /// Each call builds a new list, and the Guid.NewGuid() arguments produce different values
        /// on every call. Tests should not compare those values across calls.
        /// </summary>
        public static IReadOnlyList<CanonMemoryItem> KnowledgeItems() =>
        [
            CanonMemoryItem.FromAssertion(AliveId, Leah,  "status", null,  "alive", "world",   "confirmed",
                "She was alive, and she meant to stay that way.", 0, LeahId, null, null, null, true, false, Guid.NewGuid(), "Chapter 1", 0, AliveSecret),
            CanonMemoryItem.FromAssertion(BeliefId, Aron,  "believes_status_of", Leah, "dead", "belief", "observed",
                "They told him she died in the fire.", 1, AronId, LeahId, AronId, Aron, true, false, Guid.NewGuid(), "Chapter 1", 1, "Aron believes Leah is dead"),
            CanonMemoryItem.FromAssertion(RevealId, Aron,  "learns_status_of", Leah, "alive", "world", "observed",
                "Aron, I'm here", 2, AronId, LeahId, null, null, true, true, Guid.NewGuid(), "Chapter 1", 2, "Aron learns Leah is alive"),
        ];

        /// <summary>
        /// Built with AronId and the number 1, which matches the belief item's value and is lower
        /// than the reveal item's 2.
        /// </summary>
        public static CanonLens AronBeforeReveal() =>
            new(AronId, Aron, 1, true, false);

        /// <summary>
        /// Same subject and "eyes" predicate: "grey" is confirmed in Chapter 1, while "brown" is
        /// observed in Chapter 2.
        /// </summary>
        public static IReadOnlyList<CanonMemoryItem> ContradictionItems() =>
        [
            CanonMemoryItem.FromAssertion(GreyId,  Leah,  "eyes", null,  "grey",  "world", "confirmed",
                GreyEyes, 0, LeahId, null, null, null, true, false, Guid.NewGuid(), "Chapter 1", 0),
            CanonMemoryItem.FromAssertion(BrownId, Leah,  "eyes", null,  "brown", "world", "observed",
                BrownEyes, 2, LeahId, null, null, null, true, false, Guid.NewGuid(), "Chapter 2", 0),
        ];

        /// <summary>
        /// Contains the same belief and reveal items as KnowledgeItems, but without the trailing
        /// text argument.
        /// </summary>
        public static IReadOnlyList<CanonMemoryItem> RevealPair() =>
        [
            CanonMemoryItem.FromAssertion(BeliefId, Aron, "believes_status_of", Leah, "dead", "belief", "observed",
                "They told him she died in the fire.", 1, AronId, LeahId, AronId, Aron, true, false, Guid.NewGuid(), "Chapter 1", 1),
            CanonMemoryItem.FromAssertion(RevealId, Aron, "learns_status_of", Leah, "alive", "world", "observed",
                "Aron, I'm here", 2, AronId, LeahId, null, null, true, true, Guid.NewGuid(), "Chapter 1", 2),
        ];

        /// <summary>Open threads: a promise, a mystery and a goal (spec 013 §34).</summary>
        public static IReadOnlyList<CanonMemoryItem> ThreadItems() =>
        [
            CanonMemoryItem.FromAssertion(PromiseId,  "Mara",  "promised",  "Joss", "return before winter",
                "world", "observed", Promise, 0, null, null, null, null, true, false, null, null, null, Promise),
            CanonMemoryItem.FromAssertion(MysteryId, "lantern", "mystery", null, "who left it",
                "world", "observed", Mystery, 1, null, null, null, null, true, false, null, null, null, Mystery),
            CanonMemoryItem.FromAssertion(GoalId,    "Sam",   "meant to",   null, "find the key before dawn",
                "world", "observed", Goal,    2, null, null, null, null, true, false, null, null, null, Goal),
        ];

        /// <summary>Standalone assertions for notebook impact (spec 013 §42): a secret, and an
        /// impact passage in a later scene.</summary>
        public static IReadOnlyList<CanonMemoryItem> ImpactItems() =>
        [
            CanonMemoryItem.FromAssertion(AliveId, Leah, "status", null,  "alive", "world", "confirmed",
                "She was alive, and she meant to stay that way.", 0, LeahId, null, null, null, true, false, null, "Chapter 1", 0, AliveSecret),
            CanonMemoryItem.FromAssertion(LaterAliveId, Aron, "mentions", Leah,  "alive", "world", "observed",
                "Aron still spoke of Leah as if she might walk in.", 3, AronId, LeahId, null, null, true, false,
                null, "Chapter 2", 0, "Aron still spoke of Leah as alive."),
        ];
    }
}
