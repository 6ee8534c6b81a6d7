-- schema-version: 2026.12.01
-- The game database in its plainest form: the tables the launcher reads, writes and wipes.
-- Applied once, to an empty database; later changes arrive as scripts from the update service.

CREATE TABLE "Accounts" (
    "AccountId"     uuid PRIMARY KEY,
    "PlayerId"      integer NOT NULL,
    "Username"      text NOT NULL UNIQUE,
    "Role"          integer NOT NULL DEFAULT 0,
    "RoleExpiresAt" timestamp NULL,
    "UpdatedAt"     timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "ItemDefinitions" (
    "ItemDefinitionId" integer PRIMARY KEY,
    "Name"             text NOT NULL,
    "Rarity"           integer NOT NULL DEFAULT 0
);

CREATE TABLE "StorageContainers" (
    "StorageContainerId" serial PRIMARY KEY,
    "AccountId"          uuid NOT NULL REFERENCES "Accounts"
);

CREATE TABLE "InventoryStacks" (
    "InventoryStackId"   serial PRIMARY KEY,
    "StorageContainerId" integer NOT NULL REFERENCES "StorageContainers",
    "ItemDefinitionId"   integer NOT NULL REFERENCES "ItemDefinitions",
    "Quantity"           integer NOT NULL
);

CREATE TABLE "InventoryActions" (
    "InventoryActionId" serial PRIMARY KEY,
    "AccountId"         uuid NOT NULL REFERENCES "Accounts",
    "Action"            text NOT NULL
);

CREATE TABLE "AccountResearchJobs" (
    "AccountResearchJobId" serial PRIMARY KEY,
    "AccountId"            uuid NOT NULL REFERENCES "Accounts"
);

CREATE TABLE "AccountUnlockedModules" (
    "AccountId" uuid NOT NULL REFERENCES "Accounts",
    "ModuleId"  integer NOT NULL,
    PRIMARY KEY ("AccountId", "ModuleId")
);

CREATE TABLE "PlayerStates" (
    "AccountId" uuid PRIMARY KEY REFERENCES "Accounts",
    "SectorId"  integer NOT NULL
);

CREATE TABLE "AuthSessions" (
    "AuthSessionId" uuid PRIMARY KEY,
    "AccountId"     uuid NOT NULL REFERENCES "Accounts"
);

CREATE TABLE "LoginAttempts" (
    "LoginAttemptId" serial PRIMARY KEY,
    "Username"       text NOT NULL
);

CREATE TABLE world_spawned_entities (
    id        serial PRIMARY KEY,
    sector_id integer NOT NULL
);
