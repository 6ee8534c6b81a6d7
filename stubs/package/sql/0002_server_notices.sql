-- Shipped after schema 2026.12.01, so every database runs it once.
CREATE TABLE IF NOT EXISTS "ServerNotices" (
    "ServerNoticeId" serial PRIMARY KEY,
    "Text"           text NOT NULL
);
