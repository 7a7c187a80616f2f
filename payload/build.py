#!/usr/bin/env python3
"""Assembles the public payload that CatalogueStore opens from the text sources beside this file.

Usage: python3 build.py OUTPUT_FOLDER   (the folder is replaced as a whole)

Sources: schema.sql; content/<tool id>.json, one per tool; catalogue.json (taxonomy, problems,
relationships, sources); the JSON files copied as they are; InterfaceAssets/ (screenshots, whose
sha256 and pixel size are written into interface-catalogue.json here). Every file of the folder
is then listed with its sha256 in PublicPayloadComplete.json.
"""
import hashlib, json, shutil, sqlite3, struct, sys
from pathlib import Path

HERE = Path(__file__).resolve().parent
COPIED = ["held-guides.json", "priorities.json", "public-references.json"]


def load(path):
    return json.loads(path.read_text(encoding="utf-8"))


def dump(value):
    return json.dumps(value, ensure_ascii=False, separators=(",", ":"))


def strings(node):
    """Every string inside a JSON value, for the full-text body."""
    if isinstance(node, str):
        yield node
    elif isinstance(node, dict):
        for value in node.values():
            yield from strings(value)
    elif isinstance(node, list):
        for value in node:
            yield from strings(value)


def sha256(path):
    return hashlib.sha256(path.read_bytes()).hexdigest()


def database(path):
    catalogue = load(HERE / "catalogue.json")
    tools = [load(p) for p in sorted((HERE / "content").glob("*.json"))]
    db = sqlite3.connect(path)
    db.execute("PRAGMA foreign_keys = ON")
    db.executescript((HERE / "schema.sql").read_text(encoding="utf-8"))
    db.execute("INSERT INTO metadata VALUES (?, ?)", ("app_contract_version", "2"))
    labels = {}
    for facet, values in catalogue["taxonomy"].items():
        for value, label in values.items():
            db.execute("INSERT INTO taxonomy VALUES (?, ?, ?)", (facet, value, label))
            labels[facet, value] = label
    for source in catalogue["sources"]:
        db.execute("INSERT INTO sources VALUES (?, ?)", (source["id"], dump(source)))
    problems = {}
    for tool in tools:
        id = tool["id"]
        record = {key: tool[key] for key in ("id", "name", "entity_type", "origin", "description", "review_status", "verification_status")}
        record.update(functional_categories=tool["categories"], workflow_stages=tool["stages"], **tool.get("record", {}))
        db.execute("INSERT INTO entities VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", (id, tool["name"], tool["entity_type"], tool["origin"], tool["description"], tool["review_status"], tool["verification_status"], tool.get("guide"), dump(record)))
        db.execute("INSERT INTO documentation VALUES (?, ?, ?)", (id, tool["level"], dump(tool.get("assessment", {}))))
        db.execute("INSERT INTO tool_provenance VALUES (?, ?)", (id, dump(tool["provenance"])))
        for facet, key in (("category", "categories"), ("stage", "stages")):
            for value in tool[key]:
                db.execute("INSERT INTO facets VALUES (?, ?, ?)", (id, facet, value))
        for source in sorted(set(record.get("source_ids", []) + [e["source_id"] for e in record.get("evidence", []) if "source_id" in e])):
            db.execute("INSERT INTO evidence VALUES (?, ?)", (id, source))
        article = tool.get("article")
        if article is not None:
            article = {"id": id, "title": tool["name"], **article}
            db.execute("INSERT INTO rich_articles VALUES (?, ?)", (id, dump(article)))
        summaries = [article.get("summary", "")] + [t.get("summary", "") for t in article.get("learning_tracks", {}).values()] if article else []
        problems[id] = [p["name"] for p in catalogue["problems"] if any(t["tool_id"] == id for t in p["tools"])]
        db.execute("INSERT INTO search_index VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", (
            id, tool["name"], " ".join(record.get("aliases", [])), tool["description"], " ".join(summaries),
            " ".join(strings([tool.get("guide", ""), article or {}])),
            " ".join(labels["category", v] for v in tool["categories"]), " ".join(labels["stage", v] for v in tool["stages"]),
            " ".join(problems[id]), " ".join(p["name"] for p in record.get("parameters", []))))
    for problem in catalogue["problems"]:
        db.execute("INSERT INTO problems VALUES (?, ?, ?)", (problem["id"], problem["name"], dump(problem)))
        for tool in problem["tools"]:
            db.execute("INSERT INTO tool_problems VALUES (?, ?)", (tool["tool_id"], problem["id"]))
    for relation in catalogue["relationships"]:
        db.execute("INSERT INTO typed_relationships VALUES (?, ?, ?, ?, ?)", (relation["id"], relation["from_id"], relation["to_id"], relation["relation"], dump(relation)))
    db.commit()
    db.close()


def main(out):
    out = Path(out).resolve()
    shutil.rmtree(out, ignore_errors=True)
    shutil.copytree(HERE / "InterfaceAssets", out / "InterfaceAssets")
    # The screenshot receipts are taken from the assets themselves: sha256 and the PNG header's
    # width and height (bytes 16-23).
    interfaces = load(HERE / "interface-catalogue.json")
    for guide in interfaces["guides"]:
        for shot in guide["screenshots"]:
            asset = out / "InterfaceAssets" / shot["asset"]
            width, height = struct.unpack(">II", asset.read_bytes()[16:24])
            shot.update(sha256=sha256(asset), width=width, height=height)
    (out / "interface-catalogue.json").write_text(dump(interfaces), encoding="utf-8")
    for name in COPIED:
        shutil.copyfile(HERE / name, out / name)
    database(out / "knowledge.sqlite")
    files = {p.relative_to(out).as_posix(): sha256(p) for p in sorted(out.rglob("*")) if p.is_file()}
    (out / "PublicPayloadComplete.json").write_text(dump({"files": files}), encoding="utf-8")


if __name__ == "__main__":
    main(sys.argv[1])
