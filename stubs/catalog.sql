-- Stand-in for the GBase 8s system catalog and built-in functions, installed by stubs/start-server.sh
-- into PostgreSQL (template1 and testdb). Views carry GBase's names, types and encodings over
-- PostgreSQL's own catalog; functions give the GBase built-ins that PostgreSQL lacks.
CREATE SCHEMA IF NOT EXISTS gbase;
SET search_path = gbase, pg_catalog;

-- User relations: tables created by gbasedbt land in its own schema, which plays GBase's owner.
CREATE VIEW gbase.user_relations AS
SELECT c.oid::integer AS tabid, c.oid AS reloid, c.relname::varchar(128) AS tabname,
       n.nspname::varchar(32) AS owner, CASE c.relkind WHEN 'v' THEN 'V' ELSE 'T' END::char(1) AS tabtype
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'v') AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'gbase')
  AND n.nspname NOT LIKE 'pg_toast%';

CREATE VIEW gbase.systables AS
SELECT tabid, tabname::varchar(128) AS tabname, 'gbasedbt'::char(32) AS owner, 'T'::char(1) AS tabtype
FROM (VALUES (1, 'systables'), (2, 'syscolumns'), (3, 'sysindexes'), (4, 'sysdefaults'),
             (5, 'sysconstraints'), (6, 'sysreferences'), (7, 'sysxtdtypes')) s(tabid, tabname)
UNION ALL
SELECT tabid, tabname, owner::char(32), tabtype FROM gbase.user_relations;

-- Each column's GBase type code (plus 256 for NOT NULL, 2048 for the guid distinct type) and
-- collength in GBase's encodings: varchar max, decimal precision * 256 + scale, datetime
-- digits * 256 + first qualifier * 16 + last qualifier.
CREATE VIEW gbase.syscolumns AS
SELECT a.attrelid::integer AS tabid, a.attname::varchar(128) AS colname, a.attnum::smallint AS colno,
       (g.code + CASE WHEN a.attnotnull THEN 256 ELSE 0 END)::smallint AS coltype,
       g.len::smallint AS collength, NULL::integer AS colmin, NULL::integer AS colmax,
       CASE WHEN g.code = 2048 THEN 1 ELSE 0 END AS extended_id
FROM pg_attribute a
JOIN gbase.user_relations r ON r.reloid = a.attrelid
JOIN pg_type ty ON ty.oid = a.atttypid
LEFT JOIN pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum
CROSS JOIN LATERAL (SELECT
    CASE WHEN a.atttypmod < 4 THEN NULL ELSE a.atttypmod - 4 END AS vlen,
    coalesce(pg_get_expr(ad.adbin, ad.adrelid) LIKE 'nextval(%', false) AS serial) m
CROSS JOIN LATERAL (SELECT
    CASE ty.typname
        WHEN 'bpchar' THEN 0 WHEN 'int2' THEN 1
        WHEN 'int4' THEN CASE WHEN m.serial THEN 6 ELSE 2 END
        WHEN 'float8' THEN 3 WHEN 'float4' THEN 4 WHEN 'numeric' THEN 5 WHEN 'date' THEN 7
        WHEN 'timestamp' THEN 10 WHEN 'bytea' THEN 11 WHEN 'text' THEN 12
        WHEN 'varchar' THEN CASE WHEN coalesce(m.vlen, 256) > 255 THEN 43 ELSE 13 END
        WHEN 'int8' THEN CASE WHEN m.serial THEN 53 ELSE 52 END
        WHEN 'bool' THEN 45 WHEN 'uuid' THEN 2048
        ELSE 40 END AS code,
    CASE ty.typname
        WHEN 'bpchar' THEN m.vlen WHEN 'varchar' THEN coalesce(m.vlen, 2048)
        WHEN 'int2' THEN 2 WHEN 'int4' THEN 4 WHEN 'int8' THEN 8 WHEN 'float4' THEN 4 WHEN 'float8' THEN 8
        WHEN 'numeric' THEN CASE WHEN a.atttypmod < 4 THEN 16 * 256 + 255
            ELSE ((a.atttypmod - 4) >> 16) * 256 + ((a.atttypmod - 4) & 65535) END
        WHEN 'date' THEN 4
        WHEN 'timestamp' THEN CASE WHEN a.atttypmod <= 0 THEN 14 * 256 + 10
            ELSE (14 + least(a.atttypmod, 5)) * 256 + 10 + least(a.atttypmod, 5) END
        WHEN 'bool' THEN 1 WHEN 'uuid' THEN 36
        ELSE 56 END AS len) g
WHERE a.attnum > 0 AND NOT a.attisdropped;

CREATE VIEW gbase.sysxtdtypes AS
SELECT 1 AS extended_id, 'D'::char(1) AS mode, 'guid'::varchar(128) AS name, 2048 AS type, 0 AS source, 36 AS length;

-- Defaults: type L (literal, kept as text), T (today), C (current), U (user), N (null).
CREATE VIEW gbase.sysdefaults AS
SELECT ad.adrelid::integer AS tabid, ad.adnum::smallint AS colno, 'T'::char(1) AS class,
       CASE WHEN e.expr ~* '^current_date' THEN 'T'
            WHEN e.expr ~* '^(now\(\)|current_timestamp|localtimestamp)' THEN 'C'
            WHEN e.expr ~* '^(current_user|"current_user"\(\)|user)$' THEN 'U'
            WHEN e.expr ~* '^null' THEN 'N' ELSE 'L' END::char(1) AS type,
       CASE WHEN e.expr = 'true' THEN 't' WHEN e.expr = 'false' THEN 'f'
            ELSE regexp_replace(regexp_replace(e.expr, '::[a-z ]+(\(\d+(,\d+)?\))?$', ''), '^''(.*)''$', '\1') END::varchar(256) AS "default"
FROM pg_attrdef ad
JOIN gbase.user_relations r ON r.reloid = ad.adrelid
CROSS JOIN LATERAL (SELECT pg_get_expr(ad.adbin, ad.adrelid) AS expr) e
WHERE e.expr NOT LIKE 'nextval(%';

-- Constraints: P primary key, U unique, R foreign key (GBase backs each with an index of its own
-- name; sysindexes gives a foreign key's index from its columns), C check.
CREATE VIEW gbase.sysconstraints AS
SELECT co.oid::integer AS constrid, co.conname::varchar(128) AS constrname, co.conrelid::integer AS tabid,
       upper(translate(co.contype::text, 'f', 'r'))::char(1) AS constrtype,
       CASE WHEN co.contype IN ('p', 'u') THEN ix.relname WHEN co.contype = 'f' THEN co.conname END::varchar(128) AS idxname
FROM pg_constraint co
JOIN gbase.user_relations r ON r.reloid = co.conrelid
LEFT JOIN pg_class ix ON ix.oid = co.conindid
WHERE co.contype IN ('p', 'u', 'f', 'c');

CREATE VIEW gbase.sysindexes AS
SELECT ic.relname::varchar(128) AS idxname, i.indrelid::integer AS tabid,
       CASE WHEN i.indisunique THEN 'U' ELSE 'D' END::char(1) AS idxtype,
       CASE WHEN i.indisclustered THEN 'C' ELSE ' ' END::char(1) AS clustered,
       k[1] AS part1, k[2] AS part2, k[3] AS part3, k[4] AS part4, k[5] AS part5, k[6] AS part6,
       k[7] AS part7, k[8] AS part8, k[9] AS part9, k[10] AS part10, k[11] AS part11, k[12] AS part12,
       k[13] AS part13, k[14] AS part14, k[15] AS part15, k[16] AS part16
FROM pg_index i
JOIN gbase.user_relations r ON r.reloid = i.indrelid
JOIN pg_class ic ON ic.oid = i.indexrelid
CROSS JOIN LATERAL (SELECT array_cat(string_to_array(i.indkey::text, ' ')::smallint[], array_fill(0::smallint, ARRAY[16])) AS k) p
UNION ALL
SELECT co.conname, co.conrelid::integer, 'D', ' ',
       k[1], k[2], k[3], k[4], k[5], k[6], k[7], k[8], k[9], k[10], k[11], k[12], k[13], k[14], k[15], k[16]
FROM pg_constraint co
JOIN gbase.user_relations r ON r.reloid = co.conrelid
CROSS JOIN LATERAL (SELECT array_cat(co.conkey, array_fill(0::smallint, ARRAY[16])) AS k) p
WHERE co.contype = 'f';

CREATE VIEW gbase.sysreferences AS
SELECT fk.oid::integer AS constrid, pk.oid::integer AS "primary", fk.confrelid::integer AS ptabid,
       CASE fk.confdeltype WHEN 'c' THEN 'C' ELSE 'R' END::char(1) AS delrule
FROM pg_constraint fk
JOIN pg_constraint pk ON pk.conrelid = fk.confrelid AND pk.conindid = fk.conindid AND pk.contype IN ('p', 'u')
WHERE fk.contype = 'f';

GRANT USAGE ON SCHEMA gbase TO PUBLIC;
GRANT SELECT ON ALL TABLES IN SCHEMA gbase TO PUBLIC;

-- Catalog functions the scaffolding SQL calls.
CREATE FUNCTION gbase.schema_coltypename(coltype integer, extended_id integer) RETURNS varchar AS $$
    SELECT CASE coltype & 255
        WHEN 0 THEN 'char' WHEN 1 THEN 'smallint' WHEN 2 THEN 'integer' WHEN 3 THEN 'float'
        WHEN 4 THEN 'smallfloat' WHEN 5 THEN 'decimal' WHEN 6 THEN 'serial' WHEN 7 THEN 'date'
        WHEN 8 THEN 'money' WHEN 10 THEN 'datetime' WHEN 11 THEN 'byte' WHEN 12 THEN 'text'
        WHEN 13 THEN 'varchar' WHEN 15 THEN 'nchar' WHEN 16 THEN 'nvarchar' WHEN 17 THEN 'int8'
        WHEN 18 THEN 'serial8' WHEN 43 THEN 'lvarchar' WHEN 45 THEN 'boolean' WHEN 52 THEN 'bigint'
        WHEN 53 THEN 'bigserial' ELSE 'lvarchar' END
$$ LANGUAGE sql IMMUTABLE;

CREATE FUNCTION gbase.schema_precision(coltype integer, extended_id integer, collength integer) RETURNS integer AS $$
    SELECT CASE WHEN coltype & 255 IN (5, 8) THEN collength >> 8 ELSE NULL END
$$ LANGUAGE sql IMMUTABLE;

CREATE FUNCTION gbase.schema_numscale(coltype integer, collength integer) RETURNS integer AS $$
    SELECT CASE WHEN coltype & 255 IN (5, 8) THEN collength & 255 ELSE NULL END
$$ LANGUAGE sql IMMUTABLE;

CREATE FUNCTION gbase.schema_isnullable(coltype integer) RETURNS integer AS $$
    SELECT CASE WHEN coltype & 256 = 256 THEN 0 ELSE 1 END
$$ LANGUAGE sql IMMUTABLE;

-- A literal default as SQL text: quoted for character and boolean columns, as stored otherwise.
CREATE FUNCTION gbase.get_default_value(coltype integer, extended_id integer, collength integer, def varchar) RETURNS varchar AS $$
    SELECT CASE WHEN def IS NULL THEN NULL
                WHEN coltype & 255 IN (0, 13, 15, 16, 40, 43, 45) THEN '''' || replace(def, '''', '''''') || ''''
                ELSE def END
$$ LANGUAGE sql IMMUTABLE;

CREATE FUNCTION gbase.bitand(a integer, b integer) RETURNS integer AS $$ SELECT a & b $$ LANGUAGE sql IMMUTABLE;

-- DBINFO: sqlca.sqlerrd1 is the session's last serial, sqlca.sqlerrd2 the rows that the
-- connection's previous statement touched (kept by the triggers below), utc_current the
-- UTC time in seconds.
CREATE FUNCTION gbase.dbinfo(what text) RETURNS bigint AS $$
    SELECT CASE lower(what)
        WHEN 'sqlca.sqlerrd1' THEN lastval()
        WHEN 'sqlca.sqlerrd2' THEN coalesce(nullif(current_setting('gbase.sqlerrd2', true), ''), '0')::bigint
        WHEN 'utc_current' THEN extract(epoch FROM now())::bigint END
$$ LANGUAGE sql VOLATILE;

-- The client's own statement (trigger depth 1) starts the count at zero and adds each row it
-- processes; the statements that its referential actions set off run deeper and are not counted.
CREATE FUNCTION gbase.count_rows() RETURNS trigger AS $$
BEGIN
    IF pg_trigger_depth() = 1 THEN
        PERFORM set_config('gbase.sqlerrd2', CASE TG_LEVEL WHEN 'STATEMENT' THEN 0
            ELSE gbase.dbinfo('sqlca.sqlerrd2') + 1 END::text, false);
    END IF;
    IF TG_OP = 'DELETE' THEN RETURN OLD; END IF;
    RETURN NEW;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION gbase.add_row_count_triggers() RETURNS event_trigger AS $$
DECLARE obj record;
BEGIN
    FOR obj IN SELECT * FROM pg_event_trigger_ddl_commands() WHERE command_tag = 'CREATE TABLE' AND object_type = 'table' LOOP
        EXECUTE format('CREATE TRIGGER gbase_sqlerrd2_s BEFORE INSERT OR UPDATE OR DELETE ON %s FOR EACH STATEMENT EXECUTE FUNCTION gbase.count_rows()', obj.object_identity);
        EXECUTE format('CREATE TRIGGER gbase_sqlerrd2_r BEFORE INSERT OR UPDATE OR DELETE ON %s FOR EACH ROW EXECUTE FUNCTION gbase.count_rows()', obj.object_identity);
    END LOOP;
END $$ LANGUAGE plpgsql;

CREATE EVENT TRIGGER gbase_row_count ON ddl_command_end WHEN TAG IN ('CREATE TABLE')
    EXECUTE FUNCTION gbase.add_row_count_triggers();

-- GBase built-ins that the query translators emit and PostgreSQL lacks or spells differently.
CREATE FUNCTION gbase.year(d timestamp) RETURNS integer AS $$ SELECT extract(year FROM d)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.month(d timestamp) RETURNS integer AS $$ SELECT extract(month FROM d)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.day(d timestamp) RETURNS integer AS $$ SELECT extract(day FROM d)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.hour(d timestamp) RETURNS integer AS $$ SELECT extract(hour FROM d)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.minute(d timestamp) RETURNS integer AS $$ SELECT extract(minute FROM d)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.second(d timestamp) RETURNS integer AS $$ SELECT floor(extract(second FROM d))::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.weekday(d timestamp) RETURNS integer AS $$ SELECT extract(dow FROM d)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.mdy(m integer, d integer, y integer) RETURNS date AS $$ SELECT make_date(y, m, d) $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.add_months(d timestamp, n integer) RETURNS timestamp AS $$ SELECT d + make_interval(months => n) $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.instr(s text, sub text) RETURNS integer AS $$ SELECT position(sub IN s) $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.logn(x double precision) RETURNS double precision AS $$ SELECT ln(x) $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.trunc(x double precision, n integer) RETURNS double precision AS $$ SELECT trunc(x::numeric, n)::double precision $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.round(x double precision, n integer) RETURNS double precision AS $$ SELECT round(x::numeric, n)::double precision $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.sign(x double precision) RETURNS integer AS $$ SELECT pg_catalog.sign(x)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE FUNCTION gbase.sign(x numeric) RETURNS integer AS $$ SELECT pg_catalog.sign(x)::integer $$ LANGUAGE sql IMMUTABLE;

-- Full-text search: every +term must occur, no -term may, and of the plain terms at least one.
CREATE FUNCTION gbase.bts_contains(doc text, query text) RETURNS boolean AS $$
    SELECT to_tsvector('simple', coalesce(doc, '')) @@ to_tsquery('simple', concat_ws(' & ',
        '(' || string_agg(w, ' | ') FILTER (WHERE w !~ '^[+-]') || ')',
        string_agg(substr(w, 2), ' & ') FILTER (WHERE w ~ '^\+'),
        string_agg('!' || substr(w, 2), ' & ') FILTER (WHERE w ~ '^-')))
    FROM regexp_split_to_table(trim(query), '\s+') AS w
$$ LANGUAGE sql STABLE;
