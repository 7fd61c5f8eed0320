-- The stored functions the data layer calls: "<TABLE>_insert|_update|_delete" for writes and
-- "<DTO>_<TABLE>" for reads, each taking the DTO's columns (or its PARAMETERS row) in order.

-- Raises a business error by name. Its SQLSTATE is "EI" and the EIS_ERROR_CODE number, which is
-- the name's place in this list, the order of src/DAL/EIS_ERROR_CODE.cs.
CREATE FUNCTION eis_error(p_name text, p_message text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    RAISE EXCEPTION USING MESSAGE = coalesce(p_message, ''), ERRCODE = 'EI' || to_char(array_position(ARRAY[
        'EIS_UNEXPECTED_ERROR', 'IDENTIFIER_MUST_BE_UNIQUE', 'DOMAIN_IDENTIFIER_DOES_NOT_EXIST',
        'DOMAIN_IDSTRING_DOES_NOT_EXIST', 'ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST', 'ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST',
        'ENTITY_TYPE_CLASSIFIER_IDSTRING_DOES_NOT_EXIST', 'ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN',
        'ENTITY_IDENTIFIER_DOES_NOT_EXIST', 'ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN',
        'IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN', 'ENTITY_IDENTIFIER_MUST_BE_UNIQUE_FOR_ENTITY_TYPE_ON_DOMAIN',
        'ENTITY_IS_ACTIVE', 'ENTITY_IS_INACTIVE', 'LINK_ALREADY_EXIST', 'LINK_DOES_NOT_EXIST',
        'ENTITY_TRAITLIST_DUPLICATES', 'INSUFFICIENT_TRAITS_FOR_ENTITY_CREATION', 'DATA_TYPE_UNKNOWN',
        'TRAIT_IDSTRING_DOES_NOT_EXIST', 'TRAIT_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN'], p_name), 'FM000');
END $$;

-- Raises p_error, with the identifier as message, when p_table holds no row of that identifier.
CREATE FUNCTION eis_check_exists(p_table text, p_identifier text, p_error text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    v_found boolean;
BEGIN
    EXECUTE format('SELECT EXISTS (SELECT 1 FROM %I WHERE "IDENTIFIER" = $1)', p_table) INTO v_found USING p_identifier;
    IF NOT v_found THEN
        PERFORM eis_error(p_error, p_identifier);
    END IF;
END $$;

-- Raises the first of: unknown domain, unknown entity type, type not assigned to the domain.
CREATE FUNCTION eis_check_domain_type(p_domain text, p_type text, p_message text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM "DOMAIN" d WHERE d."IDENTIFIER" = p_domain) THEN
        PERFORM eis_error('DOMAIN_IDENTIFIER_DOES_NOT_EXIST', p_message);
    ELSIF NOT EXISTS (SELECT 1 FROM "ENTITY_TYPE" t WHERE t."IDENTIFIER" = p_type) THEN
        PERFORM eis_error('ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST', p_message);
    ELSIF NOT EXISTS (SELECT 1 FROM "ENTITY_TYPE_ON_DOMAIN" o
                      WHERE o."DOMAIN_IDENTIFIER" = p_domain AND o."ENTITY_TYPE_IDENTIFIER" = p_type) THEN
        PERFORM eis_error('ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN', p_message);
    END IF;
END $$;

-- Checks the domain and type of an entity and returns its status code. A missing entity raises
-- ENTITY_IDENTIFIER_DOES_NOT_EXIST, or p_not_assigned where its identifier exists only under
-- another domain or type.
CREATE FUNCTION eis_entity_status(p_domain text, p_type text, p_entity text, p_message text,
    p_not_assigned text DEFAULT 'ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN') RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    v_status text;
BEGIN
    PERFORM eis_check_domain_type(p_domain, p_type, p_message);
    SELECT e."STATUS_CODE" INTO v_status FROM "ENTITY" e
        WHERE e."DOMAIN_IDENTIFIER" = p_domain AND e."ENTITY_TYPE_IDENTIFIER" = p_type AND e."IDENTIFIER" = p_entity;
    IF NOT FOUND THEN
        IF EXISTS (SELECT 1 FROM "ENTITY" e WHERE e."IDENTIFIER" = p_entity) THEN
            PERFORM eis_error(p_not_assigned, p_message);
        END IF;
        PERFORM eis_error('ENTITY_IDENTIFIER_DOES_NOT_EXIST', p_message);
    END IF;
    RETURN v_status;
END $$;

-- Whether a link joins the two entities, in either direction.
CREATE FUNCTION eis_joins(l "ENTITY_LINK", p_domain1 text, p_type1 text, p_entity1 text,
    p_domain2 text, p_type2 text, p_entity2 text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT (l."DOMAIN_IDENTIFIER", l."ENTITY_TYPE_IDENTIFIER", l."ENTITY_IDENTIFIER",
            l."LINKED_DOMAIN_IDENTIFIER", l."LINKED_ENTITY_TYPE_IDENTIFIER", l."LINKED_ENTITY_IDENTIFIER")
        IN ((p_domain1, p_type1, p_entity1, p_domain2, p_type2, p_entity2),
            (p_domain2, p_type2, p_entity2, p_domain1, p_type1, p_entity1));
$$;

-- The identifiers of a domain list given as <ROOT><DOMAIN DOMAIN_IDENTIFIER="..."/></ROOT>, or
-- null when no list is given.
CREATE FUNCTION eis_domain_list(p_xml text) RETURNS text[] LANGUAGE sql IMMUTABLE AS $$
    SELECT array_agg(d.identifier)
    FROM XMLTABLE('/ROOT/DOMAIN' PASSING CAST(p_xml AS xml) COLUMNS identifier text PATH '@DOMAIN_IDENTIFIER') d;
$$;

------------------------------------------------------------------------------------------------
-- Metadata writes

-- DOMAIN and ENTITY_TYPE_CLASSIFIER have the same columns, and ENTITY_TYPE starts with them: one
-- insert serves the first two, one update all three (it leaves an entity type's classifier as is).
CREATE FUNCTION eis_insert_definition(p_table text, p_row "DOMAIN") RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('INSERT INTO %I SELECT ($1).*', p_table) USING p_row;
EXCEPTION WHEN unique_violation THEN
    PERFORM eis_error('IDENTIFIER_MUST_BE_UNIQUE', p_row."IDENTIFIER");
END $$;

CREATE FUNCTION eis_update_definition(p_table text, p_row "DOMAIN", p_error text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    v_count integer;
BEGIN
    EXECUTE format('UPDATE %I SET ("NAME", "DESCRIPTION", "STATUS_CODE", "STATUS_CODE_SYSTEM", "STATUS_CODE_SYSTEM_NAME", "STATUS_DISPLAY_NAME")'
        ' = (($1)."NAME", ($1)."DESCRIPTION", ($1)."STATUS_CODE", ($1)."STATUS_CODE_SYSTEM", ($1)."STATUS_CODE_SYSTEM_NAME", ($1)."STATUS_DISPLAY_NAME")'
        ' WHERE "IDENTIFIER" = ($1)."IDENTIFIER"', p_table) USING p_row;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    IF v_count = 0 THEN
        PERFORM eis_error(p_error, p_row."IDENTIFIER");
    END IF;
END $$;

CREATE FUNCTION "DOMAIN_insert"(text, text, text, text, text, text, text) RETURNS void LANGUAGE sql AS $$
    SELECT eis_insert_definition('DOMAIN', ROW($1, $2, $3, $4, $5, $6, $7)::"DOMAIN");
$$;

CREATE FUNCTION "DOMAIN_update"(text, text, text, text, text, text, text) RETURNS void LANGUAGE sql AS $$
    SELECT eis_update_definition('DOMAIN', ROW($1, $2, $3, $4, $5, $6, $7)::"DOMAIN", 'DOMAIN_IDSTRING_DOES_NOT_EXIST');
$$;

CREATE FUNCTION "ENTITY_TYPE_CLASSIFIER_insert"(text, text, text, text, text, text, text) RETURNS void LANGUAGE sql AS $$
    SELECT eis_insert_definition('ENTITY_TYPE_CLASSIFIER', ROW($1, $2, $3, $4, $5, $6, $7)::"DOMAIN");
$$;

CREATE FUNCTION "ENTITY_TYPE_CLASSIFIER_update"(text, text, text, text, text, text, text) RETURNS void LANGUAGE sql AS $$
    SELECT eis_update_definition('ENTITY_TYPE_CLASSIFIER', ROW($1, $2, $3, $4, $5, $6, $7)::"DOMAIN",
                                 'ENTITY_TYPE_CLASSIFIER_IDSTRING_DOES_NOT_EXIST');
$$;

CREATE FUNCTION "ENTITY_TYPE_insert"(p_identifier text, p_name text, p_description text, p_status_code text,
    p_status_code_system text, p_status_code_system_name text, p_status_display_name text, p_classifier text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM "ENTITY_TYPE" t WHERE t."IDENTIFIER" = p_identifier) THEN
        PERFORM eis_error('IDENTIFIER_MUST_BE_UNIQUE', p_identifier);
    END IF;
    PERFORM eis_check_exists('ENTITY_TYPE_CLASSIFIER', p_classifier, 'ENTITY_TYPE_CLASSIFIER_IDSTRING_DOES_NOT_EXIST');
    INSERT INTO "ENTITY_TYPE" VALUES (p_identifier, p_name, p_description, p_status_code, p_status_code_system,
                                      p_status_code_system_name, p_status_display_name, p_classifier);
END $$;

CREATE FUNCTION "ENTITY_TYPE_update"(text, text, text, text, text, text, text, text) RETURNS void LANGUAGE sql AS $$
    SELECT eis_update_definition('ENTITY_TYPE', ROW($1, $2, $3, $4, $5, $6, $7)::"DOMAIN", 'ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST');
$$;

CREATE FUNCTION "ENTITY_TYPE_ON_DOMAIN_insert"(p_domain text, p_type text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_check_exists('DOMAIN', p_domain, 'DOMAIN_IDSTRING_DOES_NOT_EXIST');
    PERFORM eis_check_exists('ENTITY_TYPE', p_type, 'ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST');
    INSERT INTO "ENTITY_TYPE_ON_DOMAIN" VALUES (p_domain, p_type);
END $$;

CREATE FUNCTION "ENTITY_TYPE_ON_DOMAIN_delete"(p_domain text, p_type text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_check_exists('DOMAIN', p_domain, 'DOMAIN_IDSTRING_DOES_NOT_EXIST');
    PERFORM eis_check_exists('ENTITY_TYPE', p_type, 'ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST');
    DELETE FROM "ENTITY_TYPE_ON_DOMAIN" o WHERE o."DOMAIN_IDENTIFIER" = p_domain AND o."ENTITY_TYPE_IDENTIFIER" = p_type;
END $$;

CREATE FUNCTION "TRAIT_insert"(p_identifier text, p_name text, p_description text, p_status_code text,
    p_status_code_system text, p_status_code_system_name text, p_status_display_name text, p_data_type_code text,
    p_data_type_code_system text, p_data_type_code_system_name text, p_data_type_display_name text, p_is_trait_value boolean)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO "TRAIT" VALUES (p_identifier, p_name, p_description, p_status_code, p_status_code_system,
                                p_status_code_system_name, p_status_display_name, p_data_type_code, p_data_type_code_system,
                                p_data_type_code_system_name, p_data_type_display_name, p_is_trait_value);
EXCEPTION WHEN unique_violation THEN
    PERFORM eis_error('IDENTIFIER_MUST_BE_UNIQUE', p_identifier);
END $$;

-- Whether a trait is a trait value is set at its creation and kept.
CREATE FUNCTION "TRAIT_update"(p_identifier text, p_name text, p_description text, p_status_code text,
    p_status_code_system text, p_status_code_system_name text, p_status_display_name text, p_data_type_code text,
    p_data_type_code_system text, p_data_type_code_system_name text, p_data_type_display_name text, p_is_trait_value boolean)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_update_definition('TRAIT', ROW(p_identifier, p_name, p_description, p_status_code, p_status_code_system,
                                               p_status_code_system_name, p_status_display_name)::"DOMAIN",
                                  'TRAIT_IDSTRING_DOES_NOT_EXIST');
    UPDATE "TRAIT" t SET "DATA_TYPE_CODE" = p_data_type_code, "DATA_TYPE_CODE_SYSTEM" = p_data_type_code_system,
                         "DATA_TYPE_CODE_SYSTEM_NAME" = p_data_type_code_system_name, "DATA_TYPE_DISPLAY_NAME" = p_data_type_display_name
        WHERE t."IDENTIFIER" = p_identifier;
END $$;

-- Raises the first of: unknown trait, unknown entity type, and where p_assigned is given, the
-- trait not assigned to the type. Returns whether the assignment is mandatory.
CREATE FUNCTION eis_trait_assignment(p_trait text, p_type text, p_assigned text) RETURNS boolean LANGUAGE plpgsql AS $$
DECLARE
    v_mandatory boolean;
BEGIN
    PERFORM eis_check_exists('TRAIT', p_trait, 'TRAIT_IDSTRING_DOES_NOT_EXIST');
    PERFORM eis_check_exists('ENTITY_TYPE', p_type, 'ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST');
    SELECT a."IS_MANDATORY" INTO v_mandatory FROM "TRAIT_ASSIGNMENT" a
        WHERE a."TRAIT_IDENTIFIER" = p_trait AND a."ENTITY_TYPE_IDENTIFIER" = p_type;
    IF NOT FOUND AND p_assigned IS NOT NULL THEN
        PERFORM eis_error('TRAIT_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN', p_assigned);
    END IF;
    RETURN v_mandatory;
END $$;

CREATE FUNCTION "TRAIT_ASSIGNMENT_insert"(p_trait text, p_type text, p_status_code text, p_status_code_system text,
    p_status_code_system_name text, p_status_display_name text, p_is_mandatory boolean) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_trait_assignment(p_trait, p_type, NULL);
    INSERT INTO "TRAIT_ASSIGNMENT" VALUES (p_trait, p_type, p_status_code, p_status_code_system,
                                           p_status_code_system_name, p_status_display_name, p_is_mandatory);
END $$;

-- Only whether the trait is mandatory changes.
CREATE FUNCTION "TRAIT_ASSIGNMENT_update"(p_trait text, p_type text, p_status_code text, p_status_code_system text,
    p_status_code_system_name text, p_status_display_name text, p_is_mandatory boolean) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_trait_assignment(p_trait, p_type, p_trait);
    UPDATE "TRAIT_ASSIGNMENT" a SET "IS_MANDATORY" = p_is_mandatory
        WHERE a."TRAIT_IDENTIFIER" = p_trait AND a."ENTITY_TYPE_IDENTIFIER" = p_type;
END $$;

CREATE FUNCTION "TRAIT_ASSIGNMENT_delete"(p_trait text, p_type text, p_status_code text, p_status_code_system text,
    p_status_code_system_name text, p_status_display_name text, p_is_mandatory boolean) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_trait_assignment(p_trait, p_type, p_trait);
    DELETE FROM "TRAIT_ASSIGNMENT" a WHERE a."TRAIT_IDENTIFIER" = p_trait AND a."ENTITY_TYPE_IDENTIFIER" = p_type;
END $$;

------------------------------------------------------------------------------------------------
-- Entity writes

CREATE FUNCTION "ENTITY_insert"(p_identifier text, p_domain text, p_type text, p_status_code text,
    p_status_code_system text, p_status_code_system_name text, p_status_display_name text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_check_domain_type(p_domain, p_type, p_identifier);
    INSERT INTO "ENTITY" VALUES (p_identifier, p_domain, p_type, p_status_code, p_status_code_system,
                                 p_status_code_system_name, p_status_display_name, now(), NULL);
EXCEPTION WHEN unique_violation THEN
    PERFORM eis_error('ENTITY_IDENTIFIER_MUST_BE_UNIQUE_FOR_ENTITY_TYPE_ON_DOMAIN', p_identifier);
END $$;

-- Once the whole DataSet is written, every trait assigned to the entity's type as mandatory has a value.
CREATE FUNCTION eis_check_mandatory_traits() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM "TRAIT_ASSIGNMENT" a
               WHERE a."ENTITY_TYPE_IDENTIFIER" = NEW."ENTITY_TYPE_IDENTIFIER" AND a."IS_MANDATORY"
                 AND NOT EXISTS (SELECT 1 FROM "TRAIT_VALUE" v
                                 WHERE v."DOMAIN_IDENTIFIER" = NEW."DOMAIN_IDENTIFIER"
                                   AND v."ENTITY_TYPE_IDENTIFIER" = NEW."ENTITY_TYPE_IDENTIFIER"
                                   AND v."ENTITY_IDENTIFIER" = NEW."IDENTIFIER"
                                   AND v."TRAIT_IDENTIFIER" = a."TRAIT_IDENTIFIER"
                                   AND num_nonnulls(v."TRAIT_VALUE_STRING", v."TRAIT_VALUE_REAL", v."TRAIT_VALUE_INTEGER",
                                                    v."TRAIT_VALUE_DATETIME", v."TRAIT_VALUE_BYTE") > 0)) THEN
        PERFORM eis_error('INSUFFICIENT_TRAITS_FOR_ENTITY_CREATION', NEW."IDENTIFIER");
    END IF;
    RETURN NULL;
END $$;

CREATE CONSTRAINT TRIGGER "ENTITY_MANDATORY_TRAITS" AFTER INSERT ON "ENTITY"
    DEFERRABLE INITIALLY DEFERRED FOR EACH ROW EXECUTE FUNCTION eis_check_mandatory_traits();

-- A trait value must be of a known data type and its trait assigned to the entity's type. Returns
-- whether the trait is mandatory.
CREATE FUNCTION eis_check_trait_value(p_trait text, p_type text) RETURNS boolean LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM "TRAIT" t WHERE t."IDENTIFIER" = p_trait
               AND coalesce(t."DATA_TYPE_CODE", '') NOT IN ('ST', 'REAL', 'INT', 'TS', 'BYTE')) THEN
        PERFORM eis_error('DATA_TYPE_UNKNOWN', p_trait);
    END IF;
    RETURN eis_trait_assignment(p_trait, p_type, p_trait);
END $$;

CREATE FUNCTION "TRAIT_VALUE_insert"(p_entity text, p_domain text, p_type text, p_trait text, p_string text,
    p_real real, p_integer integer, p_datetime timestamptz, p_byte bytea) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM "TRAIT_VALUE" v WHERE v."DOMAIN_IDENTIFIER" = p_domain AND v."ENTITY_TYPE_IDENTIFIER" = p_type
               AND v."ENTITY_IDENTIFIER" = p_entity AND v."TRAIT_IDENTIFIER" = p_trait) THEN
        PERFORM eis_error('ENTITY_TRAITLIST_DUPLICATES', p_trait);
    END IF;
    PERFORM eis_check_trait_value(p_trait, p_type);
    INSERT INTO "TRAIT_VALUE" VALUES (p_entity, p_domain, p_type, p_trait, p_string, p_real, p_integer, p_datetime, p_byte);
END $$;

-- Sets the value, adding it where the entity had none; a mandatory trait can't be cleared.
CREATE FUNCTION "TRAIT_VALUE_update"(p_entity text, p_domain text, p_type text, p_trait text, p_string text,
    p_real real, p_integer integer, p_datetime timestamptz, p_byte bytea) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_entity_status(p_domain, p_type, p_entity, p_entity);
    IF eis_check_trait_value(p_trait, p_type) AND num_nonnulls(p_string, p_real, p_integer, p_datetime, p_byte) = 0 THEN
        PERFORM eis_error('INSUFFICIENT_TRAITS_FOR_ENTITY_CREATION', p_trait);
    END IF;
    INSERT INTO "TRAIT_VALUE" VALUES (p_entity, p_domain, p_type, p_trait, p_string, p_real, p_integer, p_datetime, p_byte)
        ON CONFLICT ("DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER", "ENTITY_IDENTIFIER", "TRAIT_IDENTIFIER") DO UPDATE
        SET "TRAIT_VALUE_STRING" = p_string, "TRAIT_VALUE_REAL" = p_real, "TRAIT_VALUE_INTEGER" = p_integer,
            "TRAIT_VALUE_DATETIME" = p_datetime, "TRAIT_VALUE_BYTE" = p_byte;
END $$;

-- Purges an inactive entity that is in no link, with its trait values.
CREATE FUNCTION "ENTITY_delete"(p_identifier text, p_domain text, p_type text, p_status_code text,
    p_status_code_system text, p_status_code_system_name text, p_status_display_name text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF eis_entity_status(p_domain, p_type, p_identifier, p_identifier, 'IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN') = 'active' THEN
        PERFORM eis_error('ENTITY_IS_ACTIVE', p_identifier);
    END IF;
    IF EXISTS (SELECT 1 FROM "ENTITY_LINK" l
               WHERE (l."DOMAIN_IDENTIFIER", l."ENTITY_TYPE_IDENTIFIER", l."ENTITY_IDENTIFIER") = (p_domain, p_type, p_identifier)
                  OR (l."LINKED_DOMAIN_IDENTIFIER", l."LINKED_ENTITY_TYPE_IDENTIFIER", l."LINKED_ENTITY_IDENTIFIER") = (p_domain, p_type, p_identifier)) THEN
        PERFORM eis_error('LINK_ALREADY_EXIST', p_identifier);
    END IF;
    DELETE FROM "ENTITY" e WHERE e."DOMAIN_IDENTIFIER" = p_domain AND e."ENTITY_TYPE_IDENTIFIER" = p_type AND e."IDENTIFIER" = p_identifier;
END $$;

------------------------------------------------------------------------------------------------
-- Entity operations

-- Gives the entity the status "active" or "terminated", recording when and in which transaction.
CREATE FUNCTION "DTOEntitySetStatus_ENTITY"(p_entity text, p_domain text, p_type text, p_status text,
    p_time timestamptz, p_transaction text) RETURNS TABLE ("IDENTIFIER" text, "STATUS_CODE" text) LANGUAGE plpgsql AS $$
BEGIN
    IF coalesce(eis_entity_status(p_domain, p_type, p_entity, p_entity) = 'active', false) = (p_status = 'active') THEN
        PERFORM eis_error(CASE WHEN p_status = 'active' THEN 'ENTITY_IS_ACTIVE' ELSE 'ENTITY_IS_INACTIVE' END, p_entity);
    END IF;
    UPDATE "ENTITY" e SET "STATUS_CODE" = p_status, "STATUS_DISPLAY_NAME" = p_status, "STATUS_TIME" = p_time, "TRANSACTION_ID" = p_transaction
        WHERE e."DOMAIN_IDENTIFIER" = p_domain AND e."ENTITY_TYPE_IDENTIFIER" = p_type AND e."IDENTIFIER" = p_entity;
    RETURN QUERY SELECT p_entity, p_status;
END $$;

-- MERGE records a MERGE link from the target (first) to the deprecated entity (second); UNDOMERGE
-- and UNMERGE remove it. The flag says whether the deprecated entity ends inactive. Returns the
-- deprecated entity.
CREATE FUNCTION "DTOEntityMerge_ENTITY_MERGE"(p_first text, p_second text, p_domain text, p_type text,
    p_operation text, p_inactivate boolean) RETURNS TABLE ("IDENTIFIER" text) LANGUAGE plpgsql AS $$
DECLARE
    v_first_status text := eis_entity_status(p_domain, p_type, p_first, p_first);
    v_second_status text := eis_entity_status(p_domain, p_type, p_second, p_second);
    v_deprecated text;
BEGIN
    IF p_operation = 'MERGE' THEN
        IF EXISTS (SELECT 1 FROM "ENTITY_LINK" l
                   WHERE l."LINK_TYPE" = 'MERGE' AND eis_joins(l, p_domain, p_type, p_first, p_domain, p_type, p_second)) THEN
            PERFORM eis_error('LINK_ALREADY_EXIST', p_first);
        END IF;
        IF v_first_status IS DISTINCT FROM 'active' OR v_second_status IS DISTINCT FROM 'active' THEN
            PERFORM eis_error('ENTITY_IS_INACTIVE', p_first);
        END IF;
        INSERT INTO "ENTITY_LINK" VALUES (p_first, p_domain, p_type, p_second, p_domain, p_type, 'MERGE');
        v_deprecated := p_second;
    ELSE
        DELETE FROM "ENTITY_LINK" l
            WHERE l."LINK_TYPE" = 'MERGE' AND eis_joins(l, p_domain, p_type, p_first, p_domain, p_type, p_second)
            RETURNING l."LINKED_ENTITY_IDENTIFIER" INTO v_deprecated;
        IF NOT FOUND THEN
            PERFORM eis_error('LINK_DOES_NOT_EXIST', p_first);
        END IF;
    END IF;
    UPDATE "ENTITY" e SET "STATUS_CODE" = CASE WHEN p_inactivate THEN 'terminated' ELSE 'active' END,
                          "STATUS_DISPLAY_NAME" = CASE WHEN p_inactivate THEN 'terminated' ELSE 'active' END
        WHERE e."DOMAIN_IDENTIFIER" = p_domain AND e."ENTITY_TYPE_IDENTIFIER" = p_type AND e."IDENTIFIER" = v_deprecated;
    RETURN QUERY SELECT v_deprecated;
END $$;

-- LINK records a link between two entities, CONFLICT where both are of the same domain and type;
-- UNLINK removes it. An error about one side carries "1" or "2" as message.
CREATE FUNCTION "DTOEntityManageLink_ENTITY_LINK"(p_domain1 text, p_type1 text, p_entity1 text,
    p_domain2 text, p_type2 text, p_entity2 text, p_operation text) RETURNS SETOF "ENTITY_LINK" LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_entity_status(p_domain1, p_type1, p_entity1, '1');
    PERFORM eis_entity_status(p_domain2, p_type2, p_entity2, '2');
    IF p_operation = 'LINK' THEN
        IF EXISTS (SELECT 1 FROM "ENTITY_LINK" l
                   WHERE l."LINK_TYPE" IN ('LINK', 'CONFLICT') AND eis_joins(l, p_domain1, p_type1, p_entity1, p_domain2, p_type2, p_entity2)) THEN
            PERFORM eis_error('LINK_ALREADY_EXIST', '');
        END IF;
        RETURN QUERY INSERT INTO "ENTITY_LINK" VALUES (p_entity1, p_domain1, p_type1, p_entity2, p_domain2, p_type2,
            CASE WHEN (p_domain1, p_type1) = (p_domain2, p_type2) THEN 'CONFLICT' ELSE 'LINK' END) RETURNING *;
    ELSE
        DELETE FROM "ENTITY_LINK" l
            WHERE l."LINK_TYPE" IN ('LINK', 'CONFLICT') AND eis_joins(l, p_domain1, p_type1, p_entity1, p_domain2, p_type2, p_entity2);
        IF NOT FOUND THEN
            PERFORM eis_error('LINK_DOES_NOT_EXIST', '');
        END IF;
    END IF;
END $$;

------------------------------------------------------------------------------------------------
-- Queries

-- The entities joined to one by links of a type, in either direction, within the listed domains.
CREATE FUNCTION "DTOLinkedEntities_ENTITY_LINK"(p_domain text, p_type text, p_entity text, p_domain_xml text, p_link_type text)
RETURNS TABLE ("ENTITY_IDENTIFIER" text, "DOMAIN_IDENTIFIER" text, "ENTITY_TYPE_IDENTIFIER" text) LANGUAGE plpgsql AS $$
BEGIN
    PERFORM eis_entity_status(p_domain, p_type, p_entity, p_entity);
    RETURN QUERY
        SELECT linked.entity, linked.domain, linked.type FROM (
            SELECT l."LINKED_ENTITY_IDENTIFIER" AS entity, l."LINKED_DOMAIN_IDENTIFIER" AS domain, l."LINKED_ENTITY_TYPE_IDENTIFIER" AS type
                FROM "ENTITY_LINK" l WHERE l."LINK_TYPE" = p_link_type
                AND (l."DOMAIN_IDENTIFIER", l."ENTITY_TYPE_IDENTIFIER", l."ENTITY_IDENTIFIER") = (p_domain, p_type, p_entity)
            UNION ALL
            SELECT l."ENTITY_IDENTIFIER", l."DOMAIN_IDENTIFIER", l."ENTITY_TYPE_IDENTIFIER"
                FROM "ENTITY_LINK" l WHERE l."LINK_TYPE" = p_link_type
                AND (l."LINKED_DOMAIN_IDENTIFIER", l."LINKED_ENTITY_TYPE_IDENTIFIER", l."LINKED_ENTITY_IDENTIFIER") = (p_domain, p_type, p_entity)
        ) linked
        WHERE p_domain_xml IS NULL OR linked.domain = ANY (eis_domain_list(p_domain_xml));
END $$;

-- Every pair of entities of a type joined by links of a type, within the listed domains.
CREATE FUNCTION "DTOConflictingEntities_ENTITY_LINK"(p_domain text, p_type text, p_entity text, p_domain_xml text, p_link_type text)
RETURNS TABLE ("ENTITY_IDENTIFIER" text, "DOMAIN_IDENTIFIER" text, "ENTITY_TYPE_IDENTIFIER" text,
               "LINKED_ENTITY_IDENTIFIER" text, "LINKED_DOMAIN_IDENTIFIER" text, "LINKED_ENTITY_TYPE_IDENTIFIER" text) LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM "ENTITY_TYPE" t WHERE t."IDENTIFIER" = p_type) THEN
        PERFORM eis_error('ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST', p_type);
    END IF;
    RETURN QUERY
        SELECT l."ENTITY_IDENTIFIER", l."DOMAIN_IDENTIFIER", l."ENTITY_TYPE_IDENTIFIER",
               l."LINKED_ENTITY_IDENTIFIER", l."LINKED_DOMAIN_IDENTIFIER", l."LINKED_ENTITY_TYPE_IDENTIFIER"
        FROM "ENTITY_LINK" l
        WHERE l."LINK_TYPE" = p_link_type AND l."ENTITY_TYPE_IDENTIFIER" = p_type
          AND (p_domain_xml IS NULL OR l."DOMAIN_IDENTIFIER" = ANY (eis_domain_list(p_domain_xml)));
END $$;

CREATE FUNCTION "DTOGetSupportedDomains_DOMAIN"() RETURNS SETOF "DOMAIN" LANGUAGE sql STABLE AS $$
    SELECT * FROM "DOMAIN";
$$;

-- Per domain, its entity types with their classifier.
CREATE FUNCTION "DTOGetSupportedDomains_ENTITY_TYPE"()
RETURNS TABLE ("DOMAIN_IDENTIFIER" text, "ENTITY_TYPE_IDENTIFIER" text, "ENTITY_TYPE_NAME" text,
               "ENTITY_TYPE_CLASSIFIER_IDENTIFIER" text, "ENTITY_TYPE_CLASSIFIER_NAME" text) LANGUAGE sql STABLE AS $$
    SELECT o."DOMAIN_IDENTIFIER", t."IDENTIFIER", t."NAME", c."IDENTIFIER", c."NAME"
    FROM "ENTITY_TYPE_ON_DOMAIN" o
    JOIN "ENTITY_TYPE" t ON t."IDENTIFIER" = o."ENTITY_TYPE_IDENTIFIER"
    JOIN "ENTITY_TYPE_CLASSIFIER" c ON c."IDENTIFIER" = t."ENTITY_TYPE_CLASSIFIER_IDENTIFIER";
$$;

------------------------------------------------------------------------------------------------
-- Cache loads: every row of each cached table.

CREATE FUNCTION "DTODomain_DOMAIN"() RETURNS SETOF "DOMAIN" LANGUAGE sql STABLE AS $$
    SELECT * FROM "DOMAIN";
$$;

CREATE FUNCTION "DTOEntityTypeClassifier_ENTITY_TYPE_CLASSIFIER"() RETURNS SETOF "ENTITY_TYPE_CLASSIFIER" LANGUAGE sql STABLE AS $$
    SELECT * FROM "ENTITY_TYPE_CLASSIFIER";
$$;

CREATE FUNCTION "DTOEntityType_ENTITY_TYPE"() RETURNS SETOF "ENTITY_TYPE" LANGUAGE sql STABLE AS $$
    SELECT * FROM "ENTITY_TYPE";
$$;

CREATE FUNCTION "DTOEntityType_ENTITY_TYPE_ON_DOMAIN"() RETURNS SETOF "ENTITY_TYPE_ON_DOMAIN" LANGUAGE sql STABLE AS $$
    SELECT * FROM "ENTITY_TYPE_ON_DOMAIN";
$$;

CREATE FUNCTION "DTOTrait_TRAIT"() RETURNS SETOF "TRAIT" LANGUAGE sql STABLE AS $$
    SELECT * FROM "TRAIT";
$$;

CREATE FUNCTION "DTOTraitAssignment_TRAIT_ASSIGNMENT"() RETURNS SETOF "TRAIT_ASSIGNMENT" LANGUAGE sql STABLE AS $$
    SELECT * FROM "TRAIT_ASSIGNMENT";
$$;

CREATE FUNCTION "DTOEntityTypeTraitCoresp_TYPE_TRAIT"() RETURNS SETOF "TYPE_TRAIT" LANGUAGE sql STABLE AS $$
    SELECT * FROM "TYPE_TRAIT";
$$;
