-- Схема draritro_ia базы dbwork: то, что читают и пишут окна программы.
CREATE SCHEMA draritro_ia;

CREATE TABLE draritro_ia.app_users
(
    login text PRIMARY KEY,
    password_hash text NOT NULL, -- SHA-256 пароля в UTF-8, строчный hex
    role_name text NOT NULL -- admin или user
);

CREATE TABLE draritro_ia.products
(
    product_id serial PRIMARY KEY,
    product_name text NOT NULL
);

CREATE TABLE draritro_ia.processing_methods
(
    method_id serial PRIMARY KEY,
    method_name text NOT NULL,
    achievable_accuracy text
);

-- Деталь в изделии: одна деталь входит в несколько изделий и проходит несколько операций
CREATE TABLE draritro_ia.details
(
    detail_id integer NOT NULL,
    detail_name text NOT NULL,
    product_id integer NOT NULL REFERENCES draritro_ia.products (product_id),
    method_id integer NOT NULL REFERENCES draritro_ia.processing_methods (method_id),
    operation_number integer NOT NULL,
    quantity integer NOT NULL,
    time_norm numeric NOT NULL,
    PRIMARY KEY (detail_id, product_id, operation_number)
);

CREATE VIEW draritro_ia.v_details_dictionary AS
SELECT
    d.detail_id AS "Код детали",
    d.detail_name AS "Деталь",
    p.product_name AS "Изделие",
    m.method_name AS "Метод обработки",
    d.operation_number AS "№ операции",
    m.achievable_accuracy AS "Точность обработки",
    d.quantity AS "Количество",
    d.time_norm AS "Норма времени",
    d.quantity * d.time_norm AS "Общее время"
FROM draritro_ia.details d
JOIN draritro_ia.products p ON p.product_id = d.product_id
JOIN draritro_ia.processing_methods m ON m.method_id = d.method_id;

CREATE VIEW draritro_ia.v_products_by_details AS
SELECT
    "Код детали" AS detail_id,
    "Изделие",
    "Деталь",
    "Метод обработки",
    "№ операции" AS "Операция",
    "Количество",
    "Норма времени",
    "Общее время"
FROM draritro_ia.v_details_dictionary;
