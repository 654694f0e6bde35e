using System.Collections.Generic;

namespace GameNavigator.Contracts;
/// <summary>Admin-only Witcher read readiness: are Quest / Journal / Map / Enemy filled in production?</summary>
public sealed record WitcherReadReport(int Sessions, int QuestEmpty, int JournalEmpty, int ObjectiveEmpty, int MapEmpty, int EnemyEmpty, int EnglishMissing, IReadOnlyList<WitcherReadRow> Recent);
