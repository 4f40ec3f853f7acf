-- Stand-in for SQL Server: small functions PostgreSQL lacks under the T-SQL names the reports call.
CREATE OR REPLACE FUNCTION ltrim(integer) RETURNS text AS $$ SELECT $1::text $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION rtrim(integer) RETURNS text AS $$ SELECT $1::text $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION ltrim(numeric) RETURNS text AS $$ SELECT $1::text $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION rtrim(numeric) RETURNS text AS $$ SELECT $1::text $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION year(timestamp) RETURNS integer AS $$ SELECT extract(year FROM $1)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION month(timestamp) RETURNS integer AS $$ SELECT extract(month FROM $1)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION day(timestamp) RETURNS integer AS $$ SELECT extract(day FROM $1)::integer $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp AS $$ SELECT localtimestamp(3) $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION datefromparts(integer, integer, integer) RETURNS date AS $$ SELECT make_date($1, $2, $3) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dateadd(text, integer, timestamp) RETURNS timestamp AS $$ SELECT $3 + ($2 || ' ' || $1)::interval $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dateadd(text, integer, date) RETURNS date AS $$ SELECT ($3 + ($2 || ' ' || $1)::interval)::date $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dateadd(text, integer, text) RETURNS timestamp AS $$ SELECT $3::timestamp + ($2 || ' ' || $1)::interval $$ LANGUAGE sql IMMUTABLE;
-- DATEDIFF counts the boundaries crossed between the two dates.
CREATE OR REPLACE FUNCTION datediff(text, timestamp, timestamp) RETURNS integer AS $$
  SELECT CASE $1
    WHEN 'day' THEN $3::date - $2::date
    WHEN 'month' THEN (extract(year FROM $3) * 12 + extract(month FROM $3) - extract(year FROM $2) * 12 - extract(month FROM $2))::integer
    WHEN 'year' THEN (extract(year FROM $3) - extract(year FROM $2))::integer
    ELSE floor(extract(epoch FROM $3 - $2))::integer END $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION round(double precision, integer) RETURNS double precision AS $$ SELECT round($1::numeric, $2)::double precision $$ LANGUAGE sql IMMUTABLE;
-- OBJECT_ID: temp tables ('tempdb..#x') in this session, functions by name, other tables by name.
CREATE OR REPLACE FUNCTION object_id(nombre text, tipo text DEFAULT NULL) RETURNS oid AS $$
DECLARE n text := lower(regexp_replace(nombre, '^.*\.', ''));
BEGIN
  IF nombre LIKE '%#%' THEN
    RETURN (SELECT c.oid FROM pg_class c WHERE c.relname = n AND c.relpersistence = 't' AND pg_table_is_visible(c.oid));
  END IF;
  IF upper(coalesce(tipo, '')) IN ('FN', 'IF', 'TF') THEN
    RETURN (SELECT p.oid FROM pg_proc p WHERE p.proname = n LIMIT 1);
  END IF;
  RETURN coalesce(to_regclass(quote_ident(n))::oid, (SELECT p.oid FROM pg_proc p WHERE p.proname = n LIMIT 1));
END $$ LANGUAGE plpgsql STABLE;
