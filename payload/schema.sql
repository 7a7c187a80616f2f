-- The catalogue database read by CatalogueStore. Rollback journal only: a WAL file would leave
-- -wal/-shm files beside it after a read-only open and break the payload manifest.
PRAGMA journal_mode = DELETE;
PRAGMA user_version = 2;
CREATE TABLE metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE entities(id TEXT PRIMARY KEY, name TEXT NOT NULL, entity_type TEXT NOT NULL, origin TEXT NOT NULL, description TEXT, review_status TEXT NOT NULL, verification_status TEXT NOT NULL, guide TEXT, record_json TEXT NOT NULL);
CREATE TABLE documentation(entity_id TEXT PRIMARY KEY REFERENCES entities(id), level INTEGER NOT NULL CHECK(level BETWEEN 0 AND 3), assessment_json TEXT NOT NULL);
CREATE TABLE taxonomy(facet TEXT NOT NULL CHECK(facet IN ('category','stage')), value TEXT NOT NULL, label TEXT NOT NULL, PRIMARY KEY(facet, value));
CREATE TABLE facets(entity_id TEXT NOT NULL REFERENCES entities(id), facet TEXT NOT NULL, value TEXT NOT NULL, PRIMARY KEY(entity_id, facet, value), FOREIGN KEY(facet, value) REFERENCES taxonomy(facet, value));
CREATE TABLE problems(id TEXT PRIMARY KEY, name TEXT NOT NULL, problem_json TEXT NOT NULL);
CREATE TABLE tool_problems(tool_id TEXT NOT NULL REFERENCES entities(id), problem_id TEXT NOT NULL REFERENCES problems(id), PRIMARY KEY(tool_id, problem_id));
CREATE TABLE typed_relationships(id TEXT PRIMARY KEY, from_id TEXT NOT NULL REFERENCES entities(id), to_id TEXT NOT NULL REFERENCES entities(id), relation TEXT NOT NULL, relationship_json TEXT NOT NULL);
CREATE TABLE sources(id TEXT PRIMARY KEY, source_json TEXT NOT NULL);
CREATE TABLE evidence(entity_id TEXT NOT NULL REFERENCES entities(id), source_id TEXT NOT NULL REFERENCES sources(id), PRIMARY KEY(entity_id, source_id));
CREATE TABLE tool_provenance(entity_id TEXT PRIMARY KEY REFERENCES entities(id), provenance_json TEXT NOT NULL);
CREATE TABLE rich_articles(entity_id TEXT PRIMARY KEY REFERENCES entities(id), article_json TEXT NOT NULL);
-- Column order fixes the bm25 weights in CatalogueStore.Browse: id 0, name 12, aliases 10,
-- description 5, summary 3, body 1, categories 3, stages 2, problems 5, parameters 4.
CREATE VIRTUAL TABLE search_index USING fts5(id UNINDEXED, name, aliases, description, summary, body, categories, stages, problems, parameters);
